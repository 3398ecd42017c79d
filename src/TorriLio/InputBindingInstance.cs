/*
 * A lazily created, process-wide registry that maps input action names to the device id each
 * action is bound to. Names are cut to their last '/' segment on both write and read, so full
 * action paths and short names reach the same entry.
 */
namespace TorriLio
{
    public class InputBindingInstance
    {
        private static InputBindingInstance instance;
        private System.Collections.Generic.Dictionary<string, int> boundDeviceIds = new System.Collections.Generic.Dictionary<string, int>();

        private InputBindingInstance()
        {
        }

        public static InputBindingInstance Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new InputBindingInstance();
                }

                return instance;
            }
        }

        /// <summary>
        /// For example, "Player/PushToTalk" becomes "PushToTalk", and a name without '/' is
        /// returned unchanged.
        /// </summary>
        public static string NormalizeInputActionName(string actionName)
        {
            string[] parts = actionName.Split('/');
            return parts[parts.Length - 1];
        }

        public void UpdateDeviceId(string actionName, int deviceId)
        {
            actionName = NormalizeInputActionName(actionName);
            boundDeviceIds[actionName] = deviceId;
        }

        /// <summary>
        /// Returns null when no device has been recorded, which ValidateDeviceId in InputManager
        /// treats as no restriction.
        /// </summary>
        public int? GetDeviceId(string actionName)
        {
            actionName = NormalizeInputActionName(actionName);
            if (boundDeviceIds.ContainsKey(actionName))
            {
                return boundDeviceIds[actionName];
            }

            return null;
        }
    }
}
