/*
 * Builds the departure taxi clearance from the aircraft's position to its flight-plan runway, plus
 * the pilot readback that must match it. It computes a fresh route and uses it to set the
 * backtrack flag and, when the aircraft already has a route, the final hold short point. It then
 * reuses that existing route instead of the fresh one. The script opens with a callsign check,
 * then gives either a pilot's-discretion clearance when the route has no taxiway names or a full
 * route with info box entries and readback evaluators. The runway id is kept so OnScriptComplete
 * can make it the aircraft's assigned runway.
 */
using System.Linq;
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem
{
    public class TaxiToRunwayInstructionScript : ScriptGenerator
    {
        /// <summary>
        /// Set in GenerateScript and read in OnScriptComplete, so GenerateScript must run first.
        /// </summary>
        string runwayId;

        public TaxiToRunwayInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft,
            controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags aircraftStateFlags = TargetAircraft.AircraftStateFlags;

            
            runwayId = TargetAircraft.FlightPlan.planDepartRunway;
            var originPoint = TargetAircraft.WorldPosition.Position;
            // The route ends at the taxi point closest to the aircraft that lies within the
            // runway's extended path.
            var runwayPointClosest = ControllerAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, originPoint);
            Phraseology phraseology = ControllerAI.Airport.region;

            TaxiReadback taxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator
                                        .ReturnTaxiReadback(originPoint, runwayPointClosest, runwayId, TargetAircraft.RunwayIdCrossingsIssued.ToList(), Pathing.TaxiDirection.Outgoing, Vector3.zero,
                                            searchType: Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

            // The fresh route decides the backtrack flag in every case, even when an existing
            // route is reused below.
            aircraftStateFlags.isBacktrackDeparture =
                taxiReadback.ReturnRunwayBacktrack(ControllerAI.Airport.runwaysById[runwayId],
                    ControllerAI.CommonData.PlayerData);

            // An existing path means the aircraft already holds a readback with at least one
            // taxiway name.
            bool isExistingPath = TargetAircraft.TaxiReadback.taxiIcao.Count > 0;
            
            if(isExistingPath) 
                aircraftStateFlags.finalTaxiPoint = taxiReadback.ReturnFinalHoldShortInPath(runwayId);
            


            if (isExistingPath)
            {
                // Reusing the stored readback keeps the clearance identical to the route already
                // on the aircraft.
                taxiReadback = TargetAircraft.TaxiReadback;
            }
            else
            {
                taxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator
                    .ReturnTaxiReadback(originPoint, runwayPointClosest, runwayId, TargetAircraft.RunwayIdCrossingsIssued.ToList(), 
                        Pathing.TaxiDirection.Outgoing, Vector3.zero,
                        searchType: Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
            }
            

            TextSpeakPhrase taxiedViaFull = StringUtilities.ParseTaxiRouteFull(taxiReadback, phraseology, commonData);
            TextSpeakPhrase taxiedViaOnly = StringUtilities.ParseTaxiRoute(taxiReadback, commonData);
            TextSpeakPhrase holdShortRunway = StringUtilities.ParseTaxiHoldShort(taxiReadback, false, phraseology);
            var runwayTextSpeak = ScriptCommon.ReturnTextSpeakRunway(runwayId, phraseology);

            // A new route is stored before the empty-route check below, so even a route with no
            // taxiway names is saved on the aircraft.
            if (!isExistingPath)
            {
                TargetAircraft.SetTaxiReadback(taxiReadback);
            }
            else
            {
                //Enables continue taxi at hold short
                commonData.OnNewPlayerTaxiReadback.Invoke();
            }

            Script script = new Script(OnScriptComplete);

            // The callsign check comes first in every case; unlike the no-gate script, it does not
            // depend on the proxy flag.
            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true,
                callsignText + ".", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword(callsignNumber ?? string.Empty, KeywordParseRule.CallsignExact);
            evaluator.atcResponse.NewPhrase("Aircraft calling for taxi instruction, say callsign.");

            // With no taxiway names, ATC gives only the runway and pilot's discretion, and any
            // readback passes.
            if (taxiReadback.taxiIcao.Count == 0)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                        callsignText + ", runway " + runwayTextSpeak.text + ", taxi at pilot's discretion.",
                        callsignSpoken + ", runway " + runwayTextSpeak.speak + ", taxi at pilot's discretion.");
                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", runwayTextSpeak.text);

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);
                action.transmission.NewPhrase("Runway " + runwayTextSpeak.text + ", taxi my discretion, " + callsignText + ".",
                        "Runway " + runwayTextSpeak.speak + ", taxi my discretion, " + callsignSpoken);
                action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join).passOnAnyResponse = true;
                return script;
            }
            
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", runway " + runwayTextSpeak.text + " taxi via " + taxiedViaFull.text + ".",
                callsignSpoken + ", runway " + runwayTextSpeak.speak + " taxi via " + taxiedViaFull.speak + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", runwayTextSpeak.text);


            // Entries are numbered from 1, and the loop stops once the index passes 10, so at most
            // 11 taxiway entries are added: a route of 14 taxiways shows Taxi Via 1 to Taxi Via
            // 11.
            var taxiIndex = 0;
            foreach (var item in taxiReadback.taxiIcao)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem($"{InfoBoxItemData.taxiVia} {++taxiIndex}", item);
                if (taxiIndex > 10) break;
            }            

            if (taxiReadback.runwayHoldShorts.Count > 0)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(InfoBoxItemData.holdShort, taxiReadback.runwayHoldShorts[0].RunwayIdentifier);
            }

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);
            action.transmission.NewPhrase("Runway " + runwayTextSpeak.text + " taxi via " + taxiedViaFull.text + ", " + callsignText + ".",
                        "Runway " + runwayTextSpeak.speak + " taxi via " + taxiedViaFull.speak + ", " + callsignSpoken);
            // The readback is checked by separate evaluators for the runway, the taxiway list and,
            // when present, the hold short runway, all using the Join append rule.
            evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(runwayTextSpeak.speak ?? string.Empty, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("clarify departure runway " + runwayTextSpeak.text, "clarify departure runway " + runwayTextSpeak.speak);

            evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join);
            evaluator.NewKeyword(taxiedViaOnly.speak ?? string.Empty, KeywordParseRule.TaxiExact);
            evaluator.atcResponse.NewPhrase("taxi via " + taxiedViaOnly.text, "taxi via " + taxiedViaOnly.speak);

            if (taxiReadback.runwayHoldShorts.Count > 0)
            {
                //Hardcoded as we know they are answering a hold short prompt
                evaluator = action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join);
                evaluator.NewKeyword(holdShortRunway.speak ?? string.Empty, KeywordParseRule.RunwayExact);
                evaluator.atcResponse.NewPhrase(holdShortRunway.text ?? string.Empty, holdShortRunway.speak ?? string.Empty);
            }           

            return script;
        }

        /// <summary>
        /// Passed to the Script as its completion callback; it copies the kept flight-plan runway
        /// into assignedRunway.
        /// </summary>
        public override void OnScriptComplete()
        {
            TargetAircraft.AircraftStateFlags.assignedRunway = runwayId;
        }
    }
}
