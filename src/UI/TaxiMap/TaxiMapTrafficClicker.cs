/*
 * Hover target for one traffic aircraft on the taxi map: pointer enter shows that aircraft's
 * details in the panel, and pointer exit hides them.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI.TaxiMap
{
    public class TaxiMapTrafficClicker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [field: SerializeField] public RectTransform ThisRect { get; private set; }

        private TaxiMapPanel taxiMap;
        private Aircraft aircraft;

        /// <summary>
        /// Must run before any pointer event, since both handlers use the stored panel and
        /// aircraft.
        /// </summary>
        public void Sync(TaxiMapPanel taxiMap, Aircraft aircraft)
        {
            this.taxiMap = taxiMap;
            this.aircraft = aircraft;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            taxiMap.ShowTrafficInfoPanel(aircraft);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            taxiMap.HideTrafficInfoPanel();
        }
    }
}
