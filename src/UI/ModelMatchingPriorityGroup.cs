using TMPro;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Control the panel that indicates how the plugin should match models with the correct aircraft types
    /// </summary>
    public class ModelMatchingPriorityGroup : MonoBehaviour
    {
        /// <summary>
        /// Zero-based slot; the title shows it as one-based, so slot 0 reads "#1".
        /// </summary>
        [SerializeField] private int priorityIndex;
        
        [SerializeField] private TextMeshProUGUI priorityIndexTitle;
        [SerializeField] private TextMeshProUGUI serviceTitle;

        [SerializeField] private OptionsWindowManager optionsWindow;

        /// <summary>
        /// Reprioritizes the model matching prefabs to be higher in priority (i.e. move them up the list)
        /// </summary>
        public void OnUpArrowClick()
        {
            optionsWindow.SwapModelPriority(priorityIndex, -1);
        }

        /// <summary>
        /// Reprioritizes the model matching prefabs to be lower in priority (i.e. move them down the list)
        /// </summary>
        public void OnDownArrowClick()
        {
            optionsWindow.SwapModelPriority(priorityIndex, 1);
        }

        /// <summary>
        /// Syncs the UI with the service title being used to match with aircraft
        /// </summary>
        public void Sync(string serviceTitle)
        {
            this.serviceTitle.text = serviceTitle;
        }

        private void Start()
        {
            // Set once in Start, so changing priorityIndex afterwards will not update the label.
            priorityIndexTitle.text = $"#{priorityIndex + 1}";
        }
    }
}
