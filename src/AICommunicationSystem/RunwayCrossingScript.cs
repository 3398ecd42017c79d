/*
 * Builds the cross-runway clearance. The first hold-short on the aircraft's current readback names
 * the runway being crossed and the taxiway where it is crossed. The taxi route is then recomputed
 * from the aircraft's position to its assigned runway, or, when it is in the landing phase with a
 * gate assigned, to that gate. The new readback replaces the old one on the aircraft and supplies
 * the route wording, the info box items and the evaluators for the pilot's readback. When the
 * script completes, the controller refreshes its actions for the aircraft.
 */
using System.Linq;

namespace AICommunicationSystem
{
    /// <summary>
    /// A communication script for issuing a cross runway instruction.
    /// </summary>
    public class RunwayCrossingScript : ScriptGenerator
    {
        /// <summary>
        /// A communication script for issuing a cross runway instruction.
        /// </summary>
        public RunwayCrossingScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {

        }

        /// <summary>
        /// Returns the communication script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;

            UnityEngine.Vector3 aircraftPosition = TargetAircraft.WorldPosition.Position;
            UnityEngine.Vector3 taxiTarget;

            string destinationRunway = string.Empty;

            // Any aircraft not in the landing phase is treated as departing.
            bool doingDeparture = !stateFlags.isLandingPhase;

            // Assign taxi destination as gate if LANDED, else runway
            if (doingDeparture || stateFlags.assignedGate == null)
            {
                // destinationRunway stays empty in the gate case, and the route search below
                // receives it empty.
                destinationRunway = TargetAircraft.AircraftStateFlags.assignedRunway;
                taxiTarget = ControllerAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(destinationRunway).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(destinationRunway, aircraftPosition);
            }
            else
            {
                taxiTarget = stateFlags.assignedGate.Position;
            }

            Phraseology phraseology = ControllerAI.Airport.region;

            // The runway being crossed comes from the first hold-short on the existing readback.
            // It is read here, before that readback is replaced further down.
            RunwayHoldShort nextHold = TargetAircraft.TaxiReadback.runwayHoldShorts[0];
            string nextCrossing = string.Empty;
            string nextCrossingPhonetic = string.Empty;
            string nextTaxiIdentifier = nextHold.TaxiPathIdentifier;

            // The " at X" part is added only when the hold-short has a taxi path identifier. The
            // spoken copy uses the phonetic alphabet.
            if (!string.IsNullOrEmpty(nextTaxiIdentifier))
            {
                nextCrossing = " at " + nextTaxiIdentifier;
                nextCrossingPhonetic = " at " + StringUtilities.ParsePhoneticAlphabet(nextTaxiIdentifier, commonData.PhoneticAlphabet);
            }

            string runwayId = nextHold.RunwayIdentifier;

            // Departures search outgoing and landed traffic searches incoming. This must agree
            // with the choice of target above.
            Pathing.TaxiDirection taxiDirection = doingDeparture ? Pathing.TaxiDirection.Outgoing : Pathing.TaxiDirection.Incoming;

            // ACTUALLY WE DO NEED THIS SHIT BECAUSE PATH MODIFICATIONS CAN CHANGE THE TAXI TIME, MUST BE DONE BEFORE SETTING TAXI READBACK OTHERWISE THE TAXI TIMER WILL CONTINUE THE FULL OLD PATH
            TaxiReadback changedTaxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(aircraftPosition, taxiTarget, destinationRunway, TargetAircraft.RunwayIdCrossingsIssued.ToList(), taxiDirection, UnityEngine.Vector3.zero, true, false, false, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

            // Three forms are parsed from the new readback. The full route is used in the
            // clearance, the plain route for keyword matching, and the hold-short for the next
            // runway hold.
            TextSpeakPhrase taxiRoute = StringUtilities.ParseTaxiRouteFull(changedTaxiReadback, phraseology, commonData);
            TextSpeakPhrase taxiRouteContinuation = StringUtilities.ParseTaxiRoute(changedTaxiReadback, commonData);
            TextSpeakPhrase nextRunwayHold = StringUtilities.ParseTaxiHoldShort(changedTaxiReadback, false, phraseology);

            TextSpeakPhrase crossingRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, phraseology);

            // The new readback is set on the aircraft before the script is built. The
            // recomputation above must come before this call.
            TargetAircraft.SetTaxiReadback(changedTaxiReadback, true);

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            // The clearance is built as callsign, then "cross runway" with the runway and optional
            // taxiway, then "Continue taxi via" and the full route.
            atcComm.transmission.NewPhrase(callsignText + ", " + "cross runway " + crossingRunway.text + nextCrossing + ". Continue taxi via " + taxiRoute.text + ".", callsignSpoken + ", " + "cross runway " + crossingRunway.speak + nextCrossingPhonetic + ". Continue taxi via " + taxiRoute.speak + ".");

            // This is the same condition as the target choice, so the info box names the same
            // destination the route was computed for.
            if (doingDeparture || stateFlags.assignedGate == null)
            {
                TextSpeakPhrase destinationRunwaySpoken = ScriptCommon.ReturnTextSpeakRunway(destinationRunway, phraseology);

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", destinationRunwaySpoken.text);
            }
            else
            {
                string gateNumberSpeak = stateFlags.assignedGate.gateNumber.ToString();

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Gate", gateNumberSpeak);
            }

            // The index is pre-incremented inside the loop, so the labels read "Taxi Via 1", "Taxi
            // Via 2" and so on, one for each taxiway in the new route.
            int pathIndex = 0;

            foreach (string taxiIcao in changedTaxiReadback.taxiIcao)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem($"Taxi Via {++pathIndex}", taxiIcao);
            }

            // The hold-short item appears only when the new route still has a runway hold.
            if (changedTaxiReadback.runwayHoldShorts.Count > 0)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem("Hold Short", changedTaxiReadback.runwayHoldShorts[0].RunwayIdentifier);
            }

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Acknowledge Cross Instruction", true);
            action.transmission.NewPhrase("Cross runway " + crossingRunway.text + nextCrossing + ". Continue taxi via " + taxiRoute.text + ", " + callsignText + ".", "Cross runway " + crossingRunway.speak + nextCrossingPhonetic + ". Continue taxi via " + taxiRoute.speak + ", " + callsignSpoken + ".");

            // The readback is checked by up to three joined evaluators: the crossing runway, the
            // route continuation and, if one exists, the next hold-short. Each has its own
            // response phrase.
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(crossingRunway.speak, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("cross runway " + crossingRunway.text + nextCrossing, "cross runway " + crossingRunway.speak + nextCrossingPhonetic);

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The plain route form is matched here, not the full clearance wording.
            evaluator.NewKeyword(taxiRouteContinuation.speak, KeywordParseRule.TaxiExact);
            evaluator.atcResponse.NewPhrase("continue taxi via " + taxiRouteContinuation.text, "continue taxi via " + taxiRouteContinuation.speak);

            if (changedTaxiReadback.runwayHoldShorts.Count > 0)
            {
                // This evaluator is added only when the new readback has a runway hold-short.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(nextRunwayHold.speak, KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase(nextRunwayHold.text, nextRunwayHold.speak);
            }


            return script;
        }

        /// <inheritdoc />
        public override void OnScriptComplete()
        {
            // This override is the completion callback passed to the Script constructor. It asks
            // the controller to refresh its actions for this aircraft.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
