using Michsky.MUIP;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// Controls the UI elements that allow us to select a mid-air flight configuration for the player, specifying what part of the flight we should start them mid-air with
    /// </summary>
    public class MidAirFlightPanel : MonoBehaviour
    {
        [SerializeField] private GameObject midAirFlightModal;
        
        [SerializeField] private VoidEvent onMidAirFlightModal;
        
        [SerializeField] private CustomDropdown flightPhase;
        
        [SerializeField] private CommonData commonData;

        [SerializeField] private Animator animator;

        /// <summary>
        /// When we close the modal, it begins a fade out sequence and applies changes to our player aircraft flight phase if it already exists. Game's not begun yet or no flight kicked off, there's nothing to do here
        /// </summary>
        public void OnCloseModalButton()
        {
            // The index is passed as-is to SetFlightPhase, so dropdown item order must match what
            // that method expects.
            int dialogResult = flightPhase.selectedItemIndex;
            
            // If our player aircraft hasn't been spawned, we only need to fade out as the aircraft generation script will have already just looked at the flight phase value and acted accordingly
            if (commonData.PlayerData.playerAircraft == null)
            {
                animator.Play("Fade-out");
                return;
            }
            
            FlightPlanningUtilities.SetFlightPhase(commonData.PlayerData.playerAircraft, dialogResult, commonData);
            animator.Play("Fade-out");
        }

        /// <summary>
        /// When the modal opens, begin a fade-in sequence
        /// </summary>
        private void OnOpenModal()
        {
            // The modal must be active before the animation plays, or the animator will not run
            // it.
            midAirFlightModal.SetActive(true);
            animator.Play("Fade-in");
        }
        
        private void OnEnable()
        {
            // Starts hidden every time the panel is enabled; it appears only through the open
            // event.
            midAirFlightModal.SetActive(false);
            onMidAirFlightModal.OnEvent += OnOpenModal;
        }

        private void OnDisable()
        {
            onMidAirFlightModal.OnEvent -= OnOpenModal;
        }
    }
}
