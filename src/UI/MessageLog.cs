using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// A single log within the overall message log, displaying a 'toast' that conveys select information back to the player, such as transcriptions of communications, command interpretations (responses) from the traffic interpreter, and flight computer responses.
    /// </summary>
    public class MessageLog : MonoBehaviour
    {
        [SerializeField] private Color playerMessageColor;
        [SerializeField] private Color trafficMessageColor;
        
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private Image background;
        [SerializeField] private Image speechArrow;

        /// <summary>
        /// Synchronizes the toast message to be displayed
        /// </summary>
        /// <param name="message">Toast message contents</param>
        /// <param name="toPlayer">Whether the message is in reply to the player or if it is from the player</param>
        public void Sync(string message, bool toPlayer)
        {
            text.text = message;
            // When toPlayer is true this picks playerMessageColor, so the field names may not
            // match which side the color marks.
            background.color = toPlayer ? playerMessageColor : trafficMessageColor;
            speechArrow.color = toPlayer ? playerMessageColor : trafficMessageColor;
        }
    }
}
