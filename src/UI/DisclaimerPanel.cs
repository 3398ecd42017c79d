using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// First page of the legal onboarding: accepting moves on to the terms of use (then privacy
    /// policy and login), declining clears the agreements and quits.
    /// </summary>
    public class DisclaimerPanel : MonoBehaviour
    {
        [SerializeField] private MainInterface mainInterface;
        [SerializeField] private Scrollbar disclaimerScrollbar;

        /// <summary>
        /// Runs each time the disclaimer window opens, showing the text from its top.
        /// </summary>
        public void Initialize()
        {
            // A vertical scrollbar reads 1 at the top.
            disclaimerScrollbar.value = 1f;
        }

        public void OnAcceptButton()
        {
            mainInterface.OpenWindow(MainInterface.windowTermsOfUse);
        }

        public void OnDeclineButton()
        {
            mainInterface.DeclineAgreements();
        }
    }
}
