/*
 * Builds the radio exchange for an aircraft in a go around as one Script. If the pilot has already
 * announced the go around, a callsign exchange comes first. Then come the go-around instruction
 * and its readback, and then a handoff to approach or center with its readback. GenerateScript
 * sets the shared fields (region, flags, plan and both prefix strings) before calling
 * GoAroundVectors or GoAroundProcedure, which read them. The chosen frequency is kept in tsComm so
 * that OnScriptComplete, passed to the Script as its completion callback, can tune the radio to
 * it.
 */
namespace AICommunicationSystem
{
    // For an aircraft that has entered a go around
    // If the go around path is clear, it will fly runway heading
    // Otherwise, it will fly the published missed approach procedure
    public class GoAroundContextScript : ScriptGenerator
    {
        /// <summary>
        /// Shared context fetched at the start of GenerateScript; the go-around helper methods rely
        /// on these being set first.
        /// </summary>
        private CommonData commonData;
        private Phraseology region;
        private FlightPlan plan;
        private AircraftStateFlags flags;
        /// <summary>
        /// Handoff frequency as text and speech, set during GenerateScript and read again in
        /// OnScriptComplete.
        /// </summary>
        private TextSpeakPhrase tsComm;

        /// <summary>
        /// Prefixes spliced into the instruction lines: the controller's words after the callsign,
        /// and the pilot's opener before the readback.
        /// </summary>
        private string responseContentAtc, responseContextPilot;

        /// <summary>
        /// True when the pilot has already declared the go around, so the controller replies rather
        /// than initiates; this adds the callsign exchange and changes both prefixes.
        /// </summary>
        private bool isResponse;

        public GoAroundContextScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isResponse) : base(targetAircraft, controllerAI, isProxy)
        {
            this.isResponse = isResponse;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            var myScript = new Script(OnScriptComplete);

            region = ControllerAI.Region;
            flags = TargetAircraft.AircraftStateFlags;
            plan = TargetAircraft.FlightPlan;

            if (isResponse)
            {
                // The player must first say the callsign, matched exactly against the flight
                // number; on a miss the standalone evaluator's reply asks for the callsign again.
                pilotComm = myScript.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
                evaluator = action.parseEntry.NewEvaluator(key: string.Empty, appendRule: ElementAppendRule.Standalone);
                evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
                evaluator.atcResponse.NewPhrase("Aircraft declaring go around, say callsign.");
            }

            // For example, initiated by the controller this reads "<callsign>, go around. Fly
            // runway heading, maintain ..."; as a response it becomes "<callsign>, roger. Fly
            // runway heading, ...".
            responseContentAtc = isResponse ? $", roger. " : ", go around. ";
            // Random.Range(0, 2) returns 0 or 1, so the pilot uses either opener with even odds;
            // as a response the pilot adds no opener.
            responseContextPilot = isResponse ? $"" : UnityEngine.Random.Range(0, 2) == 0 ? $"Going round. " : "On the go. ";

            // A clear path gets a runway heading plus an altitude, while a blocked one gets the
            // published missed approach with no altitude.
            if (TargetAircraft.FlightPlan.isGoAroundPathClear)
            {
                GoAroundVectors(ref myScript);
            }
            else
            {
                GoAroundProcedure(ref myScript);
            }

            // Frequency handoff - Handle approach instruction
            string frequencyName;
            string frequencyLabel;
            // When the approach facility handles arrivals, the airport's approach frequency for
            // the assigned runway is used; otherwise the center controller for the aircraft's
            // current position is looked up.
            if (flags.traconHandlesApproach)
            {
                Airport airport = ControllerAI.Airport;
                string icaoId = airport.icaoId;
                tsComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(icaoId, airport.GetApproachFrequencyType(), ControllerAI.Region, commonData, TargetAircraft.AircraftStateFlags.assignedRunway);
                CommDetails commDetails = airport.ReturnCommDetailsByFrequency(airport.GetApproachFrequencyType(), TargetAircraft.AircraftStateFlags.assignedRunway);
                frequencyName = WordConverter.ConvertFrequencyName(commDetails.commName, airport, commDetails, region, false) + " approach";
                frequencyLabel = "Approach Frequency";
            }
            else
            {
                // The delegate is invoked with the aircraft and its world coordinate and returns
                // the center controller whose comm details are read below.
                ControllerAI centerController = ControllerAI.CommonData.OnReturnCenterByCoord.Invoke(TargetAircraft, TargetAircraft.WorldPosition.worldCoord);
                frequencyName = centerController.CommDetails.commName;
                tsComm = StringUtilities.ReturnTextSpeakFrequencyByComm(centerController.CommDetails.commValue, centerController.Region);
                frequencyLabel = "Center Frequency";
            }

            // Drawn separately from the pilot's sign-off, so the two vary independently; each is
            // empty half the time.
            string signoff = ScriptCommon.SignoffSoon();

            string signoffResponse = ScriptCommon.SignoffSoon();

            atcComm = myScript.NewAtcCommunication(false);
            // Text and speech share one layout, e.g. "<callsign>, contact <name> approach
            // <frequency>, speak soon."
            atcComm.transmission.NewPhrase(callsignText + ", contact " + frequencyName + " " + tsComm.text + signoff + ".", callsignSpoken + ", contact " + frequencyName + " " + tsComm.speak + signoff + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem(frequencyLabel, tsComm.text);
            atcComm.infoBoxItemData.additive = true;

            pilotComm = myScript.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.handoff, true, "", "");
            action.transmission.NewPhrase("Contact " + frequencyName + " " + tsComm.text + ", " + callsignText + signoffResponse + ".", "Contact " + frequencyName + " " + tsComm.speak + ", " + callsignSpoken + signoffResponse + ".");
            evaluator = action.parseEntry.NewEvaluator(key: string.Empty, appendRule: ElementAppendRule.Standalone);
            // The readback passes only if it contains the frequency text; otherwise the standalone
            // reply restates the correct frequency.
            evaluator.NewKeyword(tsComm.text, KeywordParseRule.RadioExact);
            evaluator.atcResponse.NewPhrase("Negative, " + frequencyName + " on " + tsComm.text + ".", "Negative, " + frequencyName + " on " + tsComm.speak + ".");

            return myScript;
        }

        public void GoAroundVectors(ref Script script)
        {
            // The altitude to hold is the planned altitude of the first go-around waypoint. It is
            // written to assignedAltitude before ReturnClimbDescendFromAssignedAlt runs, because
            // that method compares this field with the current altitude.
            int localAlt = plan.goAround.ReturnFirstWaypointInPath().plannedAlt;
            flags.assignedAltitude = localAlt;

            // int.Parse throws if the transition altitude string is not a plain integer.
            int transitionAlt = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            // The transition altitude is passed so the altitude wording can depend on it; the out
            // value is not needed here.
            TextSpeakPhrase altPhrase = StringUtilities.ReturnAltitudeDynamic(localAlt, transitionAlt, region, out _);
            flags.lastSpokenAltitude = flags.assignedAltitude;

            string climbOrDescend = ScriptCommon.ReturnClimbDescendFromAssignedAlt(TargetAircraft, region);
            // Capitalised because it serves as the info box label.
            climbOrDescend = StringUtilities.CapitalizeFirstLetterInAllWords(climbOrDescend);

            // ICAO phraseology says runway heading; every other region says runway centerline.
            string goAroundInstruction = ControllerAI.Region is Phraseology.ICAO ? "Fly runway heading" : "Fly runway centerline";

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + responseContentAtc + goAroundInstruction + ", maintain " + altPhrase.text + ".", callsignSpoken + responseContentAtc + goAroundInstruction + ", maintain " + altPhrase.speak + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Go Around Instruction", "Fly Runway Heading");
            atcComm.infoBoxItemData.NewInfoBoxItem(climbOrDescend, altPhrase.text);

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.goAround, true, "", "");
            action.transmission.NewPhrase(responseContextPilot + goAroundInstruction + ", maintain " + altPhrase.text + ", " + callsignText + ".", responseContextPilot + goAroundInstruction + ", maintain " + altPhrase.speak + ", " + callsignSpoken + ".");
            // With the Join rule, a readback that misses the altitude has the altitude phrase
            // merged into the "Negative, ..." reply built by ParseEntry.ReturnResponsePhrase.
            evaluator = action.parseEntry.NewEvaluator(key: string.Empty, appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(altPhrase.text, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase(altPhrase);
        }

        public void GoAroundProcedure(ref Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase (callsignText + responseContentAtc + "Fly the published missed approach procedure.", callsignSpoken + responseContentAtc + "Fly the published missed approach procedure.");
            atcComm.infoBoxItemData.NewInfoBoxItem("Go Around Instruction", "Fly Published Missed Approach");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.goAround, true, "", "");
            action.transmission.NewPhrase(responseContextPilot + "Fly the published missed approach procedure, " + callsignText + ".", responseContextPilot + "Fly the published missed approach procedure, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(key: string.Empty, appendRule: ElementAppendRule.Join);
            // No keywords are added, and passOnAnyResponse lets any readback of the missed
            // approach succeed.
            evaluator.passOnAnyResponse = true;
        }

        public override void OnScriptComplete()
        {
            // tsComm holds whichever frequency GenerateScript chose, approach or center.
            ControllerAI.TryAutoTuneRadio(TargetAircraft, tsComm.text);
        }
    }
}
