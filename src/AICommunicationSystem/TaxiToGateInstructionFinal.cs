/*
 * Builds the ATC taxi-to-gate clearance and the matching pilot readback for an aircraft that
 * already has an assigned gate. It asks the pathing calculator for an incoming route from the
 * aircraft's position to the gate and turns that route into text and spoken phrases. With no
 * taxiway names it issues a pilot's-discretion clearance. Otherwise it stores the route on the
 * aircraft, lists each taxiway in the info box and requires the readback to match the route and
 * any hold short runway. The isFirst flag only adds a welcome to the start of the clearance.
 */
using System.Collections.Generic;
using AICommunicationSystem;
using Unity.Mathematics;
using UnityEngine;

namespace AICommunicationSystem
{
    public class TaxiToGateInstructionFinal : ScriptGenerator
    {
        /// <summary>
        /// When true, the clearance begins with a welcome naming the airport.
        /// </summary>
        bool isFirst;

        public TaxiToGateInstructionFinal(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool isFirst)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isFirst = isFirst;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);
            var commonData = ControllerAI.CommonData;
            var assignedGateData = TargetAircraft.AircraftStateFlags.assignedGate;
            Phraseology phraseology = ControllerAI.Region;
            var originPoint = TargetAircraft.WorldPosition.Position;
            // The assigned runway followed by all runway crossings already issued to the aircraft
            // go into the route search.
            var activeAndCrossingRwys = new List<string>();
            activeAndCrossingRwys.Add(TargetAircraft.AircraftStateFlags.assignedRunway);
            activeAndCrossingRwys.AddRange(TargetAircraft.RunwayIdCrossingsIssued);
            
            TaxiReadback taxiReadback = ControllerAI.Airport.airportInstance.Pathing.PathCalculator
                .ReturnTaxiReadback(originPoint, assignedGateData.Position, string.Empty, 
                    activeAndCrossingRwys, Pathing.TaxiDirection.Incoming, 
                    Vector3.zero, true, 
                    false, false, true,
                    searchType: Pathing.TaxiPathCalculator.PathingSearchType.DirectionAndAngle);

                

            TextSpeakPhrase taxiedViaFull = StringUtilities.ParseTaxiRouteFull(taxiReadback, phraseology, commonData);
            TextSpeakPhrase taxiedViaOnly = StringUtilities.ParseTaxiRoute(taxiReadback, commonData);
            TextSpeakPhrase holdShortRunway = StringUtilities.ParseTaxiHoldShort(taxiReadback, false, phraseology);

            var gateNumberText = assignedGateData.TextSpeakGateName.text;
            var gateNumberSpeak = assignedGateData.TextSpeakGateName.speak;

            var gateTypeOutputToSend = string.Empty;

            // Chooses the info box title from the gate type: Ramp gives Taxi to Ramp, Gate gives
            // Taxi to Gate, Cargo and MilitaryCargo share Taxi to Cargo, and any other type falls
            // back to Taxi to Ramp.
            switch (assignedGateData.gateType)
            {
                case GateDetails.GateType.Ramp:
                    gateTypeOutputToSend = InfoBoxItemData.taxiRamp;
                    break;
                case GateDetails.GateType.Gate:
                    gateTypeOutputToSend = InfoBoxItemData.taxiGate;
                    break;
                case GateDetails.GateType.Cargo:
                case GateDetails.GateType.MilitaryCargo:
                    gateTypeOutputToSend = InfoBoxItemData.taxiCargo;
                    break;
                default:
                    gateTypeOutputToSend = InfoBoxItemData.taxiRamp;
                    break;
            }

            //Don't replace, as this can preceed other information
            var additionalPhrase = string.Empty;

            if (isFirst)
            {
                // For a center controller the welcome names the airport closest to the aircraft
                // rather than the controller's airport.
                var airport = ControllerAI.IsCenter ? TargetAircraft.ReturnClosestAirport() : ControllerAI.Airport;
                var airportName = WordConverter.FormatAirportName(airport.name);
                additionalPhrase = "welcome to " + airportName + ", ";
            }

            //no direct route found:
            if (taxiReadback.taxiIcao.Count == 0)
            {
                // This path returns before SetTaxiReadback, so the aircraft keeps whatever
                // readback it had; the readback evaluator passes on any response, so the player is
                // not checked against a route.
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + additionalPhrase + gateNumberText + ", taxi at pilot's discretion.",
                    callsignSpoken + ", " + additionalPhrase + gateNumberSpeak + ", taxi at pilot's discretion.");
                atcComm.infoBoxItemData.NewInfoBoxItem(gateTypeOutputToSend, gateNumberText);

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);
                action.transmission.NewPhrase(gateNumberText + " taxi at my discretion, " + callsignText + ".",
                    gateNumberSpeak + " taxi at my discretion, " + callsignSpoken + ".");
                action.parseEntry.NewEvaluator(appendRule: ElementAppendRule.Join).passOnAnyResponse = true;

                return script;
            }
            
            // Stored on the aircraft as soon as the script is built, before either communication
            // runs.
            TargetAircraft.SetTaxiReadback(taxiReadback);
                

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + additionalPhrase + gateNumberText + " taxi via " + taxiedViaFull.text + ".",
                callsignSpoken + ", " + additionalPhrase + gateNumberSpeak + " taxi via " + taxiedViaFull.speak + ".");

            atcComm.infoBoxItemData.NewInfoBoxItem(gateTypeOutputToSend, gateNumberText);

            // Prefix increment numbers the entries from 1: a route of taxiways A then B gives the
            // titles Taxi Via 1 and Taxi Via 2. Unlike the runway script, this list has no length
            // cap.
            var taxiIndex = 0;
            foreach (var item in taxiReadback.taxiIcao)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem($"{InfoBoxItemData.taxiVia} {++taxiIndex}", item);
            }

            // Only the first hold short in the route gets an info box entry.
            if (taxiReadback.runwayHoldShorts.Count > 0)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(InfoBoxItemData.holdShort, taxiReadback.runwayHoldShorts[0].RunwayIdentifier);
            }

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.taxiReadback);
            action.transmission.NewPhrase(gateNumberText + " taxi via " + taxiedViaFull.text + ", " + callsignText + ".",
                        gateNumberSpeak + " taxi via " + taxiedViaFull.speak + ", " + callsignSpoken + ".");
            // The readback is checked against the taxiway list without the extra wording of the
            // full phrase; the null-coalescing guards keep a null spoken form from reaching the
            // keyword.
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
    }
}
