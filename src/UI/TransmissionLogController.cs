/*
 * Builds the on-screen transmission log from the log-communication event. Each message is tidied
 * and instantiated from the prefab matching its sender type. It is then shown or hidden by the
 * pilot or traffic filter value, recorded in a tracking list, forwarded to the toolbar server and
 * written to the event log. Later changes to either filter value toggle every tracked entry with
 * the matching flag, so the list must stay in step with the holder's children.
 */
using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem;

namespace UI
{
    
    public class TransmissionLogController : MonoBehaviour
    {
        [SerializeField] private MessageLog atcMessagePrefab;
        [SerializeField] private MessageLog playerMessagePrefab;
        [SerializeField] private MessageLog trafficMessagePrefab;
        [SerializeField] private LogEvent onLogCommunication;
        [SerializeField] private Transform messageHolder;
        [SerializeField] private CommonData commonData;
        [SerializeField] private BoolValue logFilterPilot;
        [SerializeField] private BoolValue logFilterTraffic;
        
        // Track all logs with their isPlayer flag for filtering
        private List<TransmissionLogInstance> transmissionLogs = new List<TransmissionLogInstance>();

        /// <summary>
        /// Removes every log entry from the list and the message holder.
        /// </summary>
        public void ClearAllLogs()
        {
            // Both the list and the holder's children are cleared, keeping them paired for the
            // filter handlers.
            transmissionLogs.Clear();

            foreach (Transform child in messageHolder)
                Destroy(child.gameObject);
        }

        private void NewLogEntry(string message, TransmissionLogType logType, bool toPlayer)
        {
            // Each Replace makes one pass over non-overlapping matches, so four spaces become two.
            // Order matters: "Cleared .. runway" becomes "Cleared . runway" at the ".." step and
            // "Cleared. runway" at the " ." step.
            message = message.Replace("  ", " ");
            message = message.Replace("   ", " ");
            message = message.Replace(", .", ".");
            message = message.Replace(", ,", ",");
            message = message.Replace(",,", ",");
            message = message.Replace(".,", ",");
            message = message.Replace("..", ".");
            message = message.Replace(". .", ".");
            message = message.Replace(" .", ".");
            message = WordConverter.RemoveNameAnomalies(message);
            // ATC is the default prefab for any type other than Player or Traffic.
            MessageLog prefab = atcMessagePrefab;
            if (logType == TransmissionLogType.Player)
                prefab = playerMessagePrefab;
            else if (logType == TransmissionLogType.Traffic)
                prefab = trafficMessagePrefab;

            MessageLog newMessage = Instantiate(prefab, messageHolder);
            // New entries go to the end of the holder, which keeps the log in arrival order.
            newMessage.transform.SetAsLastSibling();
            
            // Set initial visibility based on filter setting
            bool shouldBeVisible = toPlayer ? logFilterPilot.Value : logFilterTraffic.Value;
            
            newMessage.Sync(message, toPlayer);
            // Visibility follows toPlayer rather than logType, so a message to the player uses the
            // pilot filter whatever its sender type.
            newMessage.gameObject.SetActive(shouldBeVisible);
            
            // Add to our tracking list with the isPlayer flag
            transmissionLogs.Add(new TransmissionLogInstance(newMessage, toPlayer));
            
            // The toolbar server receives the type name, the cleaned text and the toPlayer flag.
            Singleton<ToolbarServer>.main.AddLogMessage(logType.ToString(), message, toPlayer);

            // Player messages and ATC messages to the player are logged with common data and true;
            // every other message is logged with false.
            if (logType == TransmissionLogType.Player || (logType == TransmissionLogType.ATC && toPlayer))
                EventLogger.Log(message, commonData, true);
            else
                EventLogger.Log(message, false);
        }
        
        /// <summary>
        /// Only entries already tracked are changed; later entries read the filter value when they
        /// are created.
        /// </summary>
        private void OnValueChangedFilterPilot(bool value)
        {
            // Update visibility of all player messages based on the new filter setting
            transmissionLogs.FindAll(x => x.isPlayer).ForEach(x => x.messageLog.gameObject.SetActive(value));
        }
        
        private void OnValueChangedFilterTraffic(bool value)
        {
            // Update visibility of all traffic/ATC messages based on the new filter setting
            transmissionLogs.FindAll(x => !x.isPlayer).ForEach(x => x.messageLog.gameObject.SetActive(value));
        }

        /// <summary>
        /// Subscriptions exist only between enable and disable, so messages raised while disabled
        /// never reach this log.
        /// </summary>
        private void OnEnable()
        {
            onLogCommunication.OnEvent += NewLogEntry;
            logFilterPilot.OnValueChanged += OnValueChangedFilterPilot;
            logFilterTraffic.OnValueChanged += OnValueChangedFilterTraffic;
        }

        private void OnDisable()
        {
            onLogCommunication.OnEvent -= NewLogEntry;
            logFilterPilot.OnValueChanged -= OnValueChangedFilterPilot;
            logFilterTraffic.OnValueChanged -= OnValueChangedFilterTraffic;
        }
        
        // Simple class to store a log instance with its isPlayer flag
        private class TransmissionLogInstance
        {
            public MessageLog messageLog;
            public bool isPlayer;

            public TransmissionLogInstance(MessageLog messageLog, bool isPlayer)
            {
                this.messageLog = messageLog;
                this.isPlayer = isPlayer;
            }
        }
    }

}
