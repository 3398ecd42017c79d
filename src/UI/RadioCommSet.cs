/*
 * Builds a titled group of radio frequency entries and sizes the grid cells to fit the longest
 * runway list.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class RadioCommSet : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private Transform commHolder;
        [SerializeField] private GridLayoutGroup gridLayout;
        [SerializeField] private RadioCommEntry radioCommPrefab;
        
        private const float cellSizeXBase = 250f;
        private const float cellSizeXPerRunway = 100f;
        private const float cellSizeYNoRunways = 50f;
        private const float cellSizeYWithRunways = 100f;

        public void Sync(AirportRadioListPanel radioPanel, string title, List<AirportRadioListPanel.RadioCommSetEntry> commList)
        {
            titleText.text = title;

            var hasRunways = commList.Exists(x => x.runwaysPerComm.Count > 0);
            // commList must hold at least one entry, because Max throws on an empty sequence.
            var maxRunways = commList.Max(x => x.runwaysPerComm.Count);

            commList.ForEach(x =>
            {
                var commEntry = Instantiate(radioCommPrefab, commHolder);
                commEntry.Sync(radioPanel, x);
            });
            
            // Width grows only past two runways: a maximum of 3 gives 250 + 3 × 100 = 550, while a
            // maximum of 2 stays at 250. Height is 100 if any entry lists a runway, and 50
            // otherwise.
            gridLayout.cellSize = new Vector2(cellSizeXBase + (maxRunways > 2 ? maxRunways * cellSizeXPerRunway : 0),
                hasRunways ? cellSizeYWithRunways : cellSizeYNoRunways);
        }
    }
}
