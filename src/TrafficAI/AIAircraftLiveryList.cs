/*
 * A Unity asset that holds livery name strings. It exposes them read-only and picks one at random
 * with equal chance.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace TrafficAI
{
    [CreateAssetMenu(menuName = "TorriLio/AI Aircraft Livery List Asset")]
    public class AIAircraftLiveryList : ScriptableObject
    {
        [SerializeField] private List<string> liveries = new List<string>();

        public ReadOnlyCollection<string> Liveries { get { return new ReadOnlyCollection<string>(liveries); } }

        public string ReturnRandomLivery()
        {
            // The integer Range excludes its upper bound, so the index is always a valid position
            // in the list. The list needs at least one entry; with none, index 0 is out of range.
            int i = UnityEngine.Random.Range(0, liveries.Count);
            return liveries[i];
        }

    }
}
