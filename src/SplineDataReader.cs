/*
 * Caches the Spline of the SplineContainer on the same GameObject when Start runs, alongside
 * inspector-set toggles and a delta limited to 0–1.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Splines;
using UnityEngine.Splines.Interpolators;

public class SplineDataReader : MonoBehaviour
{
    Spline spline;

    [SerializeField] private bool horizontalSpeed;
    [SerializeField] private bool verticalSpeed;
    [SerializeField] private bool maxPitch;
    [SerializeField] private bool maxBank;
    [SerializeField] private bool extraPitch;
    [SerializeField] private bool travelTime;
    [SerializeField, Range(0f, 1f)] private float delta;
    private readonly LerpFloat lerpFloat;

    void Start()
    {
        // A SplineContainer must sit on the same GameObject; if GetComponent finds none, reading
        // Spline throws.
        spline = GetComponent<SplineContainer>().Spline;
    }
}
