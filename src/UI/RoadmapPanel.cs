/*
 * Rebuilds the roadmap strip each time the panel opens, and shows the selected entry's description
 * through the typewriter effect.
 */
using Michsky.MUIP;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class RoadmapPanel : MonoBehaviour, IMainUIPanel
    {
        [SerializeField] private RoadmapItem roadmapItemPrefab;
        [SerializeField] private GameObject arrowPrefab;
        [SerializeField] private TypewriterEffect description;
        [SerializeField] private Transform itemHolder;
        [SerializeField] private RoadmapDataAsset roadmapAsset;
        [SerializeField] private ToggleGroup toggleGroup;
        
        public void OnPanelOpened()
        {
            description.SyncText(string.Empty);

            var roadmapItems = roadmapAsset.RoadmapItems;

            // Destroy takes effect at the end of the frame, so the old children remain alongside
            // the new ones until then.
            foreach (Transform child in itemHolder)
            {
                Destroy(child.gameObject);
            }

            for (var i = 0; i < roadmapItems.Count; i++)
            {
                var newItem = Instantiate(roadmapItemPrefab, itemHolder);
                newItem.SyncRoadmapItem(this, roadmapItems[i], toggleGroup, i);
                
                // Arrows go only between items, so three items give item, arrow, item, arrow,
                // item.
                if (i < roadmapItems.Count - 1)
                    Instantiate(arrowPrefab, itemHolder);
            }
        }

        public void OnSelectRoadmapItem(int index)
        {
            // The index comes from RoadmapItem and must fall within the asset's current list.
            var roadmapItems = roadmapAsset.RoadmapItems;
            description.SyncText(roadmapItems[index].description);
        }
    }
}
