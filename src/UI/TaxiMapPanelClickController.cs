/*
 * Keeps a shared flag true from a pointer press on this panel until the left mouse button is
 * released. Presses are ignored while the map is inactive, and Start clears the flag so it never
 * begins set.
 */
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UI{
    public class TaxiMapPanelClickController : MonoBehaviour, IPointerDownHandler{

        [SerializeField]
        private BoolValue isTaxiMapActive;
        [SerializeField]
        private BoolValue isTaxiMapClicked;

        private void Start(){
            isTaxiMapClicked.SetValue(false);
        }

        public void OnPointerDown(PointerEventData eventData){
            if (!isTaxiMapActive.Value)
                return;
            isTaxiMapClicked.SetValue(true);
        }

        private void Update(){
            if(!isTaxiMapClicked.Value)
                return;
            if(Mouse.current.leftButton.isPressed)
                return;
            isTaxiMapClicked.SetValue(false);
        }
    }
}
