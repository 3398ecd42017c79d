using System.Collections.Generic;
using AICommunicationSystem;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Shows the title and info rows that controller transmissions send to the player's info box.
    /// </summary>
    public class InfoBoxController : MonoBehaviour
    {
        [SerializeField] private InfoBoxItem infoBoxItemPrefab;
        [SerializeField] private Transform infoBoxHolder;
        [SerializeField] private InfoBoxItemEvent onUpdateInfoBoxItems;

        private readonly List<InfoBoxItem> infoBoxes = new List<InfoBoxItem>();

        public void ClearInfoBoxes()
        {
            foreach (var infoBox in infoBoxes)
                Destroy(infoBox.gameObject);

            infoBoxes.Clear();
        }

        /// <summary>
        /// A non-additive update replaces the rows shown so far; an additive one appends below
        /// them. The new rows slide in one after another.
        /// </summary>
        private void UpdateInfoBoxes(InfoBoxItemData infoBoxItemData)
        {
            if (!infoBoxItemData.additive)
                ClearInfoBoxes();

            var delayIndex = 0;
            foreach (var item in infoBoxItemData.infoBoxItems)
            {
                // An entry with neither title nor info is a clear request, placed in order among
                // the items.
                if (string.IsNullOrEmpty(item.title) && string.IsNullOrEmpty(item.info))
                {
                    ClearInfoBoxes();
                    delayIndex = 0;
                    continue;
                }

                var infoBox = Instantiate(infoBoxItemPrefab, infoBoxHolder);
                infoBox.Sync(item.title, item.info, infoBoxes.Count, delayIndex++);
                infoBoxes.Add(infoBox);
            }
        }

        private void OnEnable()
        {
            onUpdateInfoBoxItems.OnEvent += UpdateInfoBoxes;
        }

        private void OnDisable()
        {
            onUpdateInfoBoxItems.OnEvent -= UpdateInfoBoxes;
        }
    }
}
