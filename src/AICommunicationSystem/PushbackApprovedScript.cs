/*
 * Builds the controller exchange for an approved pushback. The constructor computes a taxi
 * readback once, from the aircraft's position to a taxi point near its planned departure runway.
 * GenerateScript hands that readback to the aircraft and uses its pushback bearing to decide
 * whether a facing direction is spoken. It then adds a callsign check, the controller's approval
 * and the pilot's readback, in that order. When there is a bearing, the readback's evaluator also
 * expects the direction.
 */
using System.Collections.Generic;
using System.Linq;

namespace AICommunicationSystem
{
    /// <summary>
    /// A communication script for when pushback has been approved for an aircraft.
    /// </summary>
    public class PushbackApprovedScript : ScriptGenerator
    {
        /// <summary>
        /// Set once in the constructor. GenerateScript reads its pushback bearing and also passes
        /// it on to the aircraft.
        /// </summary>
        private TaxiReadback cacheReadback;
        private string commName;

        /// <summary>
        /// A communication script for when pushback has been approved for an aircraft.
        /// </summary>
        public PushbackApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
            CommonData commonData = ControllerAI.CommonData;
            string runwayId = TargetAircraft.FlightPlan.planDepartRunway;
            var aircraftPosition = TargetAircraft.WorldPosition.Position;
            // The target is the taxi point closest to the aircraft within the extended runway path
            // of the planned departure runway.
            var taxiPointTarget = ControllerAI.Airport.airportInstance.Pathing.ReturnRunwayPathById(runwayId).ReturnClosestTaxiPointWithinExtendedRunwayToOrigin(runwayId, aircraftPosition);

            // The runway crossings already issued are passed as a new list, built by ToList. The
            // route is searched in the outgoing direction.
            cacheReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator.ReturnTaxiReadback(aircraftPosition, taxiPointTarget, runwayId, TargetAircraft.RunwayIdCrossingsIssued.ToList(), Pathing.TaxiDirection.Outgoing, UnityEngine.Vector3.zero, true, false, false, true, Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);
        }

        /// <summary>
        /// Returns the communication script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            commName = ControllerAI.CommDetails.commName;

            // A bearing of -1 marks a readback without a pushback direction. Every facing phrase,
            // info box item and keyword below is gated on this flag, so in that case the approval
            // is just "pushback approved."
            bool hasBearing = cacheReadback.pushbackBearing != -1f;
            string cardinal = StringUtilities.GetCompassDirectionCardinal(cacheReadback.pushbackBearing);
            List<string> cardinalVariants = StringUtilities.ReturnCompassSpokenVariants(cardinal);

            // The controller form ends its own sentence. The pilot form ends with a comma because
            // the callsign follows it in the readback.
            string atcComponent = hasBearing ? (" Face " + cardinal + ".") : string.Empty;
            string pilotComponent = hasBearing ? (" Face " + cardinal + ",") : string.Empty;

            // The readback is applied to the aircraft when the script is generated, not when the
            // generator is constructed.
            TargetAircraft.SetTaxiReadback(cacheReadback, false);

            Script script = new Script(OnScriptComplete);

            pilotComm = script.NewPilotCommunication();
            // The first step expects the exact callsign number on its own. Its response phrase
            // asks the caller to say the callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
            evaluator.atcResponse.NewPhrase("Aircraft calling for pushback, say callsign.");

            atcComm = script.NewAtcCommunication();
            // Two alternative approval wordings, each with a text form and a spoken form.
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", pushback approved." + atcComponent, callsignSpoken + ", " + commName + ", pushback approved." + atcComponent);
            atcComm.transmission.NewPhrase(callsignText + ", " + commName + ", pushback and engine start approved." + atcComponent, callsignSpoken + ", " + commName + ", pushback and engine start approved." + atcComponent);

            if (hasBearing)
                atcComm.infoBoxItemData.NewInfoBoxItem("Pushback Direction", cardinal);

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
            action.transmission.NewPhrase("Pushback approved," + pilotComponent + " " + callsignText + ".", "Pushback approved," + pilotComponent + " " + callsignSpoken + ".");
            action.transmission.NewPhrase("Pushback and engine start approved," + pilotComponent + " " + callsignText + ".", "Pushback and engine start approved," + pilotComponent + " " + callsignSpoken + ".");

            if (hasBearing)
            {
                // This evaluator is added only when there is a bearing, so a readback without one
                // has no direction to match.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword("face " + cardinal);
                evaluator.NewKeyword("facing " + cardinal);
                evaluator.NewKeyword(cardinal);

                // Each spoken variant of the cardinal is accepted bare, after "face" and after
                // "facing".
                foreach (var variant in cardinalVariants)
                {
                    evaluator.NewKeyword(variant);
                    evaluator.NewKeyword("face " + variant);
                    evaluator.NewKeyword("facing " + variant);
                }

                // The response phrase restates the expected direction.
                evaluator.atcResponse.NewPhrase("face " + cardinal);
            }

            return script;
        }
    }
}
