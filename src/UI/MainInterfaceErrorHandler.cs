/*
 * Turns events raised elsewhere into modal dialogs while this component is enabled. Fatal errors
 * and the multiple-login case use the fatal modal and set the shared error-occurred flag; warnings
 * use the warning modal and leave the flag alone. A fatal error can also send the main interface
 * back to the main menu, and the login case always sends it back to login. Whether closing the
 * fatal dialog quits the application depends on the quitApplication flag from the most recent
 * DisplayError call, which is kept until OnErrorDialogClosed runs.
 */
using Michsky.MUIP;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Controls the main interface error handler, displaying dialogs to the player in critical scenarios such as loss of network connection.
    /// </summary>
    public class MainInterfaceErrorHandler : MonoBehaviour
    {
        [SerializeField] private MainInterface mainInterface;
        
        [SerializeField] private ModalWindowManager fatalErrorModal;
        [SerializeField] private ModalWindowManager warningErrorModal;

        [SerializeField] private ErrorEvent onDisplayFatalError;
        [SerializeField] private StringEvent onDisplayWarning;

        [SerializeField] private VoidEvent onDisplayLoginError;

        [SerializeField] private BoolValue errorOccurredState;
        
        private bool quitOnClose = false;

        public void DisplayError(string error, bool kickToMainMenu = false, bool quitApplication = false)
        {
            EventLogger.Log($"ERROR DIALOG: {error}");
            errorOccurredState.SetValue(true);
            fatalErrorModal.windowDescription.text = error;
            fatalErrorModal.Open();

            if (kickToMainMenu)
            {
                mainInterface.OnErrorOccurredKickToMain();
            }

            // Every DisplayError overwrites this flag, so a later error without quitApplication
            // cancels an earlier request to quit. DisplayMultipleLoginError leaves it unchanged.
            quitOnClose = quitApplication;
        }

        public void DisplayWarning(string warning)
        {
            EventLogger.Log($"WARNING DIALOG: {warning}");
            warningErrorModal.windowDescription.text = warning;
            warningErrorModal.Open();
        }

        public void DisplayMultipleLoginError()
        {
            string error = "Another user has logged in using this same account. You will be logged out.";
            EventLogger.LogError($"ERROR DIALOG: {error}");
            errorOccurredState.SetValue(true);
            fatalErrorModal.windowDescription.text = error;
            fatalErrorModal.Open();

            mainInterface.OnErrorOccurredKickLogin();
        }
        
        public void OnErrorDialogClosed()
        {
            // Closing the dialog quits only when the last DisplayError asked for it; otherwise the
            // dialog is just dismissed.
            if (!quitOnClose)
            {
                return;
            }
            
            Application.Quit();
        }

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable means a disabled handler gets no
            // events, and re-enabling it never attaches a handler twice.
            onDisplayFatalError.OnEvent += DisplayError;
            onDisplayLoginError.OnEvent += DisplayMultipleLoginError;
            onDisplayWarning.OnEvent += DisplayWarning;
        }

        private void OnDisable()
        {
            onDisplayFatalError.OnEvent -= DisplayError;
            onDisplayLoginError.OnEvent -= DisplayMultipleLoginError;
            onDisplayWarning.OnEvent -= DisplayWarning;
        }
    }
}
