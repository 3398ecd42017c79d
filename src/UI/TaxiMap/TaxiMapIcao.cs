/*
 * Text label on the taxi map that stores its text and world position, so the panel can place it on
 * screen every frame.
 */
using TMPro;
using UnityEngine;

namespace UI.TaxiMap
{
    public class TaxiMapIcao : MonoBehaviour, ITaxiMapSprite
    {
        [SerializeField] private RectTransform thisRect;
        [SerializeField] private TextMeshProUGUI text;

        public RectTransform RectTransform { get; private set; }
        public WorldPosition WorldPos { get; private set; }

        public string TextValue { get; private set; }

        /// <summary>
        /// RectTransform stays null until Sync runs, which is why the panel calls Sync right after
        /// instantiating a label.
        /// </summary>
        public void Sync(string icao, WorldPosition worldPos)
        {
            TextValue = icao;
            text.text = icao;
            WorldPos = worldPos;
            RectTransform = thisRect;
        }
    }
}
