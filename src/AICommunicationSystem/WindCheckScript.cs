/*
 * Replies with the current wind at the controller's airport as a single capitalized sentence.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using static AircraftStateFlags;

namespace AICommunicationSystem
{
    public class WindCheckScript : ScriptGenerator
    {
        public WindCheckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script result = new(OnScriptComplete);

            string windTxPh = StringUtilities.CapitalizeFirstInSentence(ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData));
            // Every occurrence of "000" in the wind text becomes "360", because string.Replace
            // swaps all matches, not only the first.
            if (windTxPh.Contains("000"))
            {
                windTxPh = windTxPh.Replace("000", "360");
            }

            atcComm = result.NewAtcCommunication(true);
            atcComm.transmission.NewPhrase($"{windTxPh}.");

            return result;
        }
    }
}
