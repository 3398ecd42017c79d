/*
 * Holds inspector-assigned pathing settings: a taxi direction, a search type, and start and target
 * transforms.
 */
using Pathing;
using UnityEngine;

public class DebugPathBuilder : MonoBehaviour
{
    [SerializeField] private TaxiDirection taxiDirection;
    [SerializeField] private TaxiPathCalculator.PathingSearchType pathingSearchType;

    [SerializeField] private UnityEngine.Transform startPos;
    [SerializeField] private UnityEngine.Transform targetPos;
}
