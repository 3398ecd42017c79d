/*
 * Shape of the server's session JSON. It is deserialized by field name, so the snake_case names
 * must match the JSON keys.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace UI
{
    public class SessionResponse
    {
        public string session;
        public string jwt_token;
        public string user_name;

        /// <summary>
        /// These default to empty strings, and the defaults remain when the JSON leaves out those
        /// keys.
        /// </summary>
        public string discord_user_name = "";
        public string discord_id = "";
        public string user_email;
        public long max_units;
        public long units_remaining;
        public string[] owned_products;
        
        [System.Obsolete]
        public bool has_duplicate_login;
    }
}
