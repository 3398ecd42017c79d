/*
 * Shows one roadmap entry's title, icon and completed check, and joins its toggle to the panel's
 * group. When selected, it reports its index to RoadmapPanel.
 */
using Michsky.MUIP;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class RoadmapItem : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI roadmapTitle;
        [SerializeField] private Image roadmapIcon;
        [SerializeField] private RoadmapDataAsset roadmapAsset;
        [SerializeField] private GameObject completedCheck;

        [Space]
        [SerializeField] private Toggle selectionToggle;
        
        private bool initialized;
        private RoadmapPanel roadmapPanel;
        private int itemIndex;
        
        /// <summary>
        /// itemIndex is the entry's position in the asset list; RoadmapPanel uses it to look up the
        /// description.
        /// </summary>
        public void SyncRoadmapItem(RoadmapPanel roadmapPanel, RoadmapData roadmapData, ToggleGroup toggleGroup, int itemIndex)
        {
            this.roadmapPanel = roadmapPanel;
            this.itemIndex = itemIndex;
            selectionToggle.group = toggleGroup;
            roadmapTitle.text = roadmapData.name;
            roadmapIcon.sprite = roadmapData.icon;
            completedCheck.SetActive(roadmapData.completed);
            initialized = true;
        }

        /// <summary>
        /// Deselection is ignored, and so are events that fire before SyncRoadmapItem, since
        /// roadmapPanel is unset until then.
        /// </summary>
        public void OnProductSelected(bool selected)
        {
            if (!selected)
                return;
            
            if (!initialized)
                return;
            
            roadmapPanel.OnSelectRoadmapItem(itemIndex);
        }
    }
}
