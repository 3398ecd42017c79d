/*
 * Lists the player action stack as text in a TMP box. While enabled, every OnActionsUpdated event
 * rebuilds the box with one "> name" line per action. The response actions are used when the stack
 * has responses, and the request actions otherwise.
 */
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using AICommunicationSystem;

namespace Debugging
{
    public class DebugActionStackUI : MonoBehaviour
    {
        [SerializeField] private PlayerActionStack actionStack;
        [SerializeField] private TMP_Text actionBox;
    
        public void UpdateActions()
        {
            var actions = actionStack.HasResponses ? actionStack.ResponseActions.ToList() : actionStack.RequestActions.ToList();
            StringBuilder stringBuilder = new StringBuilder();

            foreach (var action in actions)
            {
                // Each entry gets a <br> tag as well as a line break.
                stringBuilder.AppendLine($"> {action.actionName}<br>");
            }

            actionBox.text = stringBuilder.ToString();
        }
    
        private void OnEnable()
        {
            actionStack.OnActionsUpdated += UpdateActions;
        }

        private void OnDisable()
        {
            actionStack.OnActionsUpdated -= UpdateActions;
        }
    }
}
