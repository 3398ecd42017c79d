using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class DebugVectorPathVisualizer : MonoBehaviour
{
    [SerializeField] private float destinationHeading;

    [SerializeField] private bool includeQuadrant4 = true;

    [SerializeField] private float baseDist = 8;
    [SerializeField] private float gateDist = 10;
    [SerializeField] private float width = 6;

    [SerializeField] private Transform origin;
    [SerializeField] private Vector3 gate;
    [SerializeField] private Vector3 gateOffset;

    private readonly List<Vector3> outputSegments = new();
    private readonly List<Vector3> segments = new();
    private Vector3 fromTargetOffsetToOrigin;
    private Vector3 fromTargetToOrigin;
    private float frontBackDot;
    private float leftRightDot;

    private int Sign => leftRightDot < 0 ? -1 : 1;

    // Update is called once per frame
    private void Update()
    {
        gate = new Vector3(0, 0, baseDist);
        gateOffset = new Vector3(0, 0, gateDist);
        var angle = 30;
        var absoluteX = Mathf.Abs(origin.position.x);
        var absoluteZ = Mathf.Abs(origin.position.z);
        fromTargetOffsetToOrigin = (origin.position - gate).normalized;
        fromTargetToOrigin = origin.position.normalized;

        segments.Clear();

        if (baseDist > 0)
            segments.Add(Vector3.zero);

        if (gateDist > 0)
            segments.Add(gate);

        frontBackDot = Vector3.Dot(Vector3.forward, fromTargetToOrigin);
        leftRightDot = Vector3.Dot(Vector3.right, fromTargetToOrigin);

        if (frontBackDot > 0 || !includeQuadrant4)
        {
            if (absoluteZ > 10 && includeQuadrant4)
            {
                if (Vector3.Angle(Vector3.forward, fromTargetOffsetToOrigin) < angle)
                {
                    Quadrant1(origin.position);
                }
                else
                {
                    Quadrant2(origin.position);
                }
            }
            else if (absoluteX > 6)
            {
                Quadrant3(origin.position);
            }
            else
            {
                Quadrant6(origin.position);
            }
        }
        else
        {
            Quadrant4();
        }

        var parentObject = new GameObject("PARENT");
        parentObject.transform.position = Vector3.zero;
        
        
        for (var i = 0; i < segments.Count; i++)
        {
            var obj = new GameObject($"Segment {i+1}");
            obj.transform.SetParent(parentObject.transform, true);
            obj.transform.position = segments[i];
        }
        
        var rotation = Quaternion.Euler(0, destinationHeading+180f, 0);
        parentObject.transform.rotation = rotation;
            
        outputSegments.Clear();
        foreach (Transform child in parentObject.transform)
            outputSegments.Add(child.position);
            

        DestroyImmediate(parentObject.gameObject);
    }
        

    private void Quadrant1(Vector3 samplePos)
    {
        segments.Add(samplePos);
    }

    private void Quadrant2(Vector3 samplePos)
    {
        // earliest location beyond which we can do a pure left/right turn
        var belowPointZ = samplePos.z;

        // distance on z-axis to this position
        var distToBelowPointZ = belowPointZ - gate.z;

        // sqrt(3) is the calculated slope of the line above which we are in quadrant 2
        // factoring in left/right we multiply by sign
        var scale = 1.73f * Sign;

        // calculate the x-position using our distance and the slope
        var xPos = distToBelowPointZ / scale;


        segments.Add(new Vector3(xPos, 0, belowPointZ));
        segments.Add(samplePos);
    }

    private void Quadrant3(Vector3 samplePos)
    {
        Quadrant2(new Vector3(width * Sign, 0, gateOffset.z));
        segments.Add(samplePos);
        // every plane going forward must at some point reach z >= gateOffset.z
        // we know that this is a Quadrant 3 plane otherwise, meaning that their turn is necessarily
        // one that includes a perpendicular turn
        // first turn perpendicularly, then do a quadrant 2 turn
    }

    private void Quadrant4()
    {
        // planes starting in quadrant 4 must make their way through quadrant 3
        // the first point is defined as far to the left/right, at a straight angle
        // from the transform position to the runway
        var initialPos = new Vector3(width * Sign, 0, 0);
        Quadrant3(initialPos);

        // then we follow the quadrant 3 logic, so we can do our typical activation
        // we simply slap on to the end of the quadrant 3 logic
        segments.Add(origin.position);
    }

    private void Quadrant6(Vector3 samplePos)
    {
        samplePos = new Vector3(width * Sign, 0, samplePos.z);
        Quadrant3(samplePos);
        segments.Add(origin.position);
    }
}
