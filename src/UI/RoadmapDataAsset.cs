/*
 * A list of roadmap entries set up in the editor, each with a completed flag, a name, an icon and
 * a description, exposed as a read-only view.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace UI
{
    [System.Serializable]
    public class RoadmapData
    {
        public bool completed;
        public string name;
        public Sprite icon;
        [Multiline(5)]
        public string description;
    }
    
    [CreateAssetMenu(menuName = "TorriLio/Roadmap Data Asset")]
    public class RoadmapDataAsset : ScriptableObject
    {
        [SerializeField] private List<RoadmapData> roadmapItems = new();
        public ReadOnlyCollection<RoadmapData> RoadmapItems => new(roadmapItems);
    }
}
