/*
 * Handles a pilot's spoken request to change runway. The main generator refuses requests the
 * aircraft's phase can't support, optionally checks the callsign, and reads a runway identifier
 * from the latest transcription. It then pushes a prompt for the runway, or an arrival or
 * departure handler. Each handler checks that the runway exists, is active and isn't already
 * assigned, then asks for confirmation; an affirmative pushes a script that rewrites the flight
 * plan. Both prompt scripts loop back into the main generator with the callsign check skipped.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AICommunicationSystem;
using System;

namespace AICommunicationSystem
{
	public class RequestRunwayChangeEvaluatorScript : ScriptGenerator
	{
		/// <summary>
		/// Set when re-entered from the runway prompt, and passed back to that prompt so a second
		/// miss is answered with "say again" wording.
		/// </summary>
		private bool isRepeat;
		/// <summary>
		/// Set when re-entered from either prompt script, so the callsign evaluator is not added a
		/// second time.
		/// </summary>
		private bool skipCallsign;

		public RequestRunwayChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign = false, bool isRepeat = false) : base(targetAircraft, controllerAI, isProxy)
		{
			this.isRepeat = isRepeat;
			this.skipCallsign = skipCallsign;

		}

		public override Script GenerateScript()
		{
			CommonData commonData = ControllerAI.CommonData;

			Script script = new Script(OnScriptComplete);
			AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;

			List<string> words = ControllerAI.CommonData.SpeechTranscription.Words;

			// An empty current word list falls back to LastWords, so the runway can still be
			// matched when no new words are present.
			if (words.Count == 0)
			{
				words = ControllerAI.CommonData.SpeechTranscription.LastWords;
			}

			// Words are joined with single spaces, e.g. ["runway","two","seven"] becomes "runway
			// two seven"; both this string and the list feed MatchRunwayFromTranscription.
			string transcription = string.Join(" ", words);

			// An airborne aircraft with hasSpokenExpectStar still false gets a deferral, and the
			// script ends with that single transmission.
			if (!asf.hasSpokenExpectStar && !TargetAircraft.AircraftData.IsOnGround)
			{
				atcComm = script.NewAtcCommunication();
				atcComm.transmission.NewPhrase(callsignText + ", you've not yet been assigned an arrival runway. We'll come back with a descent clearance closer to your TOD.",
					callsignSpoken + ", you've not yet been assigned an arrival runway. We'll come back with a descent clearance closer to your top of descent.");

				return script;
			}

			bool departureRunwayChange = false;

			// A departure change is allowed only on the ground, from a non-center controller on
			// the clearance frequency, before pushback or taxi, and with no landing or descent
			// flag set.
			if (TargetAircraft.AircraftData.IsOnGround && !ControllerAI.IsCenter && ControllerAI.CommDetails.frequency == Frequency.Clearance && !asf.hasPushbackClearance && !asf.hasTaxiInstructions && !asf.isLandingPhase && !asf.hasDescentInstruction)
			{
				departureRunwayChange = true;
			}

			// Aircraft in the landing phase or holding a descent instruction, and ground aircraft
			// that failed the departure test, are all refused in this block. Only airborne
			// aircraft with no landing or descent flags, plus eligible departures, go on to runway
			// matching.
			if (departureRunwayChange == false && (asf.isLandingPhase || asf.hasDescentInstruction || TargetAircraft.AircraftData.IsOnGround))
			{
				// True for a ground aircraft without arrival flags, i.e. a departure that failed
				// the eligibility test only because of frequency, center control or taxi state.
				bool noDepartureRunwayChange = !asf.isLandingPhase && !asf.hasDescentInstruction && TargetAircraft.AircraftData.IsOnGround;

				if (noDepartureRunwayChange)
				{
					// Pushback or taxi already given: the request is refused outright with one of
					// three phrasings.
					if (asf.hasPushbackClearance || asf.hasTaxiInstructions)
					{
						atcComm = script.NewAtcCommunication();
						atcComm.transmission.NewPhrase(callsignText + ", you've already started your taxi and I can't get you over to a new runway at this time. Unable.",
							callsignSpoken + ", you've already started your taxi and I can't get you over to a new runway at this time. Unable.");

						atcComm.transmission.NewPhrase(callsignText + ", you've already started your taxi and I can't get you over to a new runway at this time. Unable runway change.",
							callsignSpoken + ", you've already started your taxi and I can't get you over to a new runway at this time. Unable runway change.");

						atcComm.transmission.NewPhrase(callsignText + ", unable runway change due to traffic.",
							callsignSpoken + ", unable runway change due to traffic.");

						return script;
					}
				}

				// A ground departure talking to a non-center controller, on a frequency other than
				// clearance, at an airport that has a clearance frequency is redirected to
				// clearance. Every other refused case gets the plain "unable" phrase.
				if (noDepartureRunwayChange && !ControllerAI.IsCenter && ControllerAI.CommDetails.frequency != Frequency.Clearance && ControllerAI.Airport.hasClearanceFrequency)
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", please contact clearance to request a runway change and receive a new clearance. Unable runway change.",
						callsignSpoken + ", please contact clearance to request a runway change and receive a new clearance. Unable runway change.");

					atcComm.transmission.NewPhrase(callsignText + ", contact clearance to request a runway change and receive a new clearance. Unable runway change.",
						callsignSpoken + ", contact clearance to request a runway change and receive a new clearance. Unable runway change.");
				}
				else
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", unable runway change at this time.", callsignSpoken + ", unable runway change at this time.");
				}

				return script;
			}

			// On a first pass, an evaluator checks the callsign. If it fails, the say-callsign
			// script is pushed, and it re-enters this generator with skipCallsign set.
			if (!skipCallsign)
			{
				EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication();
				evaluator = evaluatorComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
				evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
				evaluator.pushScriptOnFailure = new RequestRunwayChangeSayCallsignScript(TargetAircraft, ControllerAI, IsProxy);
			}

			// Returns "" when nothing usable was heard; a non-empty result is not yet checked
			// against the airport, since the handler scripts do that.
			string runwayIdentifier = MatchRunwayFromTranscription(TargetAircraft, transcription, words, ControllerAI.CommonData);

			EvaluatorCommunication evaluatorCommunication = script.NewEvaluatorCommunication();

			// No runway from transcription
			if (string.IsNullOrEmpty(runwayIdentifier))
			{
				// isRepeat is passed as the prompt's failure flag, so the first prompt says "say
				// runway" and a later one says "say again". departureRunwayChange picks which
				// airport's runways are offered.
				evaluatorCommunication.pushScriptOnStart = new RequestRunwayChangeSayRunwayScript(TargetAircraft, ControllerAI, IsProxy, isRepeat, departureRunwayChange);
			}
			// Yes runway from transcription. Arrival or departure?
			else if (!departureRunwayChange)
			{
				evaluatorCommunication.pushScriptOnStart = new RequestArrivalRunwayChangeHandlerScript(TargetAircraft, ControllerAI, IsProxy, runwayIdentifier);
			}
			else if (departureRunwayChange)
			{
				evaluatorCommunication.pushScriptOnStart = new RequestDepartureRunwayChangeHandlerScript(TargetAircraft, ControllerAI, IsProxy, runwayIdentifier);
			}

			return script;
		}

		/// <summary>
		/// Returns "" for a null or empty transcription. A single word containing digits, e.g.
		/// "27L", is returned as the whole transcription unchanged. Otherwise the aircraft's text
		/// callsign is removed case-insensitively, runway shorthand is expanded, and
		/// PhoneticMatcher's result is returned, or "" when it finds nothing.
		/// </summary>
		public static string MatchRunwayFromTranscription(Aircraft aircraft, string cachedTranscription, List<string> words, CommonData commonData)
		{
			if (string.IsNullOrEmpty(cachedTranscription))
			{
				return string.Empty;
			}

			// This single-word shortcut skips callsign removal and phonetic matching entirely.
			if (words.Count == 1 && StringUtilities.ReturnHasNumbersInString(words[0]))
			{
				return cachedTranscription;
			}

			string callsign = aircraft.AircraftData.CallsignText;
			// Removing the callsign first keeps its digits out of the text passed to the runway
			// matcher, e.g. a callsign ending in 27 can't yield runway 27.
			cachedTranscription = cachedTranscription.Replace(callsign, string.Empty, System.StringComparison.OrdinalIgnoreCase);
			cachedTranscription = cachedTranscription.ConvertRunwayShorthandToFull();

			string closestRunway = PhoneticMatcher.FindRunway(cachedTranscription);

			// Both null and empty matcher results are normalised to string.Empty for callers.
			if (string.IsNullOrEmpty(closestRunway))
			{
				return string.Empty;
			}
			else
			{
				return closestRunway;
			}
		}

		/// <summary>
		/// Asks the pilot which runway they want and offers one reply action per runway that is
		/// active for departure or arrival at the relevant airport. It then re-enters the main
		/// generator with both skipCallsign and isRepeat set.
		/// </summary>
		public class RequestRunwayChangeSayRunwayScript : ScriptGenerator
		{
			/// <summary>
			/// failureToUnderstand selects "say again" wording instead of the plain "say runway"
			/// prompt.
			/// </summary>
			private bool failureToUnderstand;
			private bool isDeparture;

			public RequestRunwayChangeSayRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand, bool isDeparture) : base(targetAircraft, controllerAI, isProxy)
			{
				this.failureToUnderstand = failureToUnderstand;
				this.isDeparture = isDeparture;
			}

			public override Script GenerateScript()
			{
				CommonData commonData = ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);

				if (failureToUnderstand)
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", you broke up, say again runway.", callsignSpoken + ", you broke up, say again runway.");
					atcComm.transmission.NewPhrase(callsignText + ", I didn't get the runway, say again.", callsignSpoken + ", I didn't get the runway, say again.");
				}
				else
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", roger, say runway.", callsignSpoken + ", roger, say runway.");
				}

				pilotComm = script.NewPilotCommunication();
				pilotComm.suppressAutoRespond = true;

				// isDeparture chooses the departure or destination ICAO from the flight plan,
				// matching the airport whose active runways the main generator will later validate
				// against.
				string airport = isDeparture ? TargetAircraft.FlightPlan.planDepartureIcao : TargetAircraft.FlightPlan.planDestinationIcao;

				// If no runway is active in the chosen direction, the list is empty and no pilot
				// actions are added.
				var activeRunways = commonData.AirportData.AirportsByIcao[airport].runways.Where(r => isDeparture ? r.isActiveDeparture : r.isActiveArrival).Select(r => r.runwayIdentifier).ToList();

				foreach (var tempRunway in activeRunways)
				{
					var tempRunwayTs = new TextSpeakPhrase(tempRunway, StringUtilities.ParseSpokenRunway(tempRunway));

					action = pilotComm.NewAction(TargetAircraft, commonData, "Runway " + tempRunwayTs.text, true, "Request Runway " + tempRunwayTs.text + ", " + callsignText + ".", "Request Runway " + tempRunwayTs.speak + ", " + callsignSpoken + ".");
					// Each action caches the transcription, and its evaluator is created without
					// keywords; the runway itself is extracted when the main generator runs again.
					action.cacheTranscription = true;
					evaluator = action.parseEntry.NewEvaluator();
				}

				EvaluatorCommunication newEvaluatorCommunication = script.NewEvaluatorCommunication();
				// Re-entering with isRepeat true means a second failed match takes the "you broke
				// up, say again" branch instead of the first-time prompt.
				newEvaluatorCommunication.pushScriptOnStart = new RequestRunwayChangeEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true, true);

				return script;
			}
		}

		/// <summary>
		/// Asks an unidentified caller to state its callsign. The reply must contain the callsign
		/// number, or the controller asks again. The script then re-enters the main generator with
		/// skipCallsign true and isRepeat false.
		/// </summary>
		public class RequestRunwayChangeSayCallsignScript : ScriptGenerator
		{
			public RequestRunwayChangeSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
			{

			}

			public override Script GenerateScript()
			{
				CommonData commonData = ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);

				atcComm = script.NewAtcCommunication();
				atcComm.transmission.NewPhrase("Aircraft calling for runway change, say callsign.", "Aircraft calling for runway change, say callsign.");

				pilotComm = script.NewPilotCommunication();
				action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);
				evaluator = action.parseEntry.NewEvaluator();
				evaluator.NewKeyword(callsignNumber, KeywordParseRule.CallsignExact);
				evaluator.atcResponse.NewPhrase("Aircraft, say again callsign.");

				EvaluatorCommunication newEvaluatorCommunication = script.NewEvaluatorCommunication();
				newEvaluatorCommunication.pushScriptOnStart = new RequestRunwayChangeEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, true, false);

				return script;
			}
		}

		/// <summary>
		/// Validates a requested arrival runway against the destination airport in a fixed order:
		/// existence, then active-arrival status, then whether it is already the assigned
		/// destination runway. Each failed check ends the script with a refusal. Identifiers are
		/// compared with exact, case-sensitive string equality, so "27L" and "27l" differ.
		/// </summary>
		public class RequestArrivalRunwayChangeHandlerScript : ScriptGenerator
		{
			private string requestRunway;
			private TextSpeakPhrase tsRequestRunway;

			public RequestArrivalRunwayChangeHandlerScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string requestRunway)
			: base(targetAircraft, controllerAI, isProxy)
			{
				this.requestRunway = requestRunway;
				// Pairs the identifier as written with the spoken form from ParseSpokenRunway,
				// used by the text and speech halves of every phrase.
				this.tsRequestRunway = new TextSpeakPhrase(requestRunway, StringUtilities.ParseSpokenRunway(requestRunway));
			}

			public override Script GenerateScript()
			{
				CommonData commonData = ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);
				AircraftStateFlags aircraftStateFlags = TargetAircraft.AircraftStateFlags;

				var arrivalIcao = TargetAircraft.FlightPlan.planDestinationIcao;
				var arrivalAirport = commonData.AirportData.AirportsByIcao[arrivalIcao];
				var activeRunways = arrivalAirport.runways.FindAll(x => x.isActiveArrival);

				var runwayList = arrivalAirport.runways.Select(r => r.runwayIdentifier).ToList();
				var activeRunwayList = activeRunways.Select(r => r.runwayIdentifier).ToList();

				var formattedAirportName = WordConverter.FormatAirportName(arrivalAirport.name);

				// Nonexistent runway
				if (!runwayList.Contains(requestRunway))
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", " + tsRequestRunway.text + " doesn't exist at " + formattedAirportName + ". Unable runway change.",
					callsignSpoken + ", " + tsRequestRunway.speak + " doesn't exist at " + formattedAirportName + ". Unable runway change.");

					return script;
				}

				//inactive runway
				if (!activeRunwayList.Contains(requestRunway))
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", " + tsRequestRunway.text + " is not an active arrival runway. Unable runway change.",
					callsignSpoken + ", " + tsRequestRunway.speak + " is not an active arrival runway. Unable runway change.");

					atcComm.transmission.NewPhrase(callsignText + ", we're not landing planes on " + tsRequestRunway.text + " at the moment. Unable runway change.",
					callsignSpoken + ", we're not landing planes on " + tsRequestRunway.speak + " at the moment. Unable runway change.");

					atcComm.transmission.NewPhrase(callsignText + ", we're not landing aircraft on " + tsRequestRunway.text + " at the moment. Unable runway change.",
					callsignSpoken + ", we're not landing aircraft on " + tsRequestRunway.speak + " at the moment. Unable runway change.");

					return script;
				}

				//Requested existing active runway but is already current assigned runway
				if (requestRunway == TargetAircraft.FlightPlan.planDestRunway)
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", " + tsRequestRunway.text + " is the runway you're already assigned. Unable runway change.",
					callsignSpoken + ", " + tsRequestRunway.speak + "  is the runway you're already assigned. Unable runway change.");

					return script;
				}

				//Ask confirm
				atcComm = script.NewAtcCommunication();
				atcComm.transmission.NewPhrase(callsignText + ", confirm arrival runway change " + tsRequestRunway.text + "?",
				callsignSpoken + ", confirm arrival runway change " + tsRequestRunway.speak + "?");

				pilotComm = script.NewPilotCommunication();
				action = pilotComm.NewAction(TargetAircraft, commonData, "Affirmative", true, "Affirmative, " + callsignText + ".", "Affirmative, " + callsignSpoken + ".");

				evaluator = action.parseEntry.NewEvaluator();
				evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, callsignNumber);
				evaluator.NewKeyword("affirm", KeywordParseRule.Exact, callsignNumber);
				evaluator.NewKeyword("afirm", KeywordParseRule.Exact, callsignNumber);
				evaluator.NewKeyword("yes", KeywordParseRule.Exact, callsignNumber);
				evaluator.atcResponse.NewPhrase(callsignText + ", I didn't get that, say again confirmation runway change.",
				callsignSpoken + ", I didn't get that, say again confirmation runway change.");

				// Only a successful affirmative pushes the script that commits the change.
				action.pushScriptOnSuccess = new DoArrivalRunwayChangeScript(TargetAircraft, ControllerAI, false, requestRunway);

				// The negative action pushes no follow-up script, so the request ends without any
				// flight plan change.
				action = pilotComm.NewAction(TargetAircraft, commonData, "Negative", true, "Negative, " + callsignText + ".", "Negative, " + callsignSpoken + ".");
				evaluator = action.parseEntry.NewEvaluator();
				evaluator.NewKeyword("negative", KeywordParseRule.Exact, callsignNumber);
				evaluator.NewKeyword("no", KeywordParseRule.Exact, callsignNumber);

				return script;
			}
		}

		/// <summary>
		/// Mirrors the arrival handler for departures. It validates against the departure airport's
		/// runway list, its active-departure runways and planDepartRunway, in that order, and an
		/// affirmative pushes DoDepartRunwayChangeScript.
		/// </summary>
		public class RequestDepartureRunwayChangeHandlerScript : ScriptGenerator
		{
			private string requestRunway;
			private TextSpeakPhrase tsRequestRunway;

			public RequestDepartureRunwayChangeHandlerScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string requestRunway)
			: base(targetAircraft, controllerAI, isProxy)
			{
				this.requestRunway = requestRunway;
				this.tsRequestRunway = new TextSpeakPhrase(requestRunway, StringUtilities.ParseSpokenRunway(requestRunway));
			}

			public override Script GenerateScript()
			{
				CommonData commonData = ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);
				AircraftStateFlags aircraftStateFlags = TargetAircraft.AircraftStateFlags;

				var departureIcao = TargetAircraft.FlightPlan.planDepartureIcao;
				var departureAirport = commonData.AirportData.AirportsByIcao[departureIcao];
				var activeRunways = departureAirport.runways.FindAll(x => x.isActiveDeparture);

				var runwayList = departureAirport.runways.Select(r => r.runwayIdentifier).ToList();
				var activeRunwayList = activeRunways.Select(r => r.runwayIdentifier).ToList();

				var formattedAirportName = WordConverter.FormatAirportName(departureAirport.name);

				// Nonexistent runway
				if (!runwayList.Contains(requestRunway))
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", " + tsRequestRunway.text + " doesn't exist at " + formattedAirportName + ". Unable runway change.",
					callsignSpoken + ", " + tsRequestRunway.speak + " doesn't exist at " + formattedAirportName + ". Unable runway change.");

					return script;
				}

				//inactive runway
				if (!activeRunwayList.Contains(requestRunway))
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", " + tsRequestRunway.text + " is not an active departure runway. Unable runway change.",
					callsignSpoken + ", " + tsRequestRunway.speak + " is not an active departure runway. Unable runway change.");

					atcComm.transmission.NewPhrase(callsignText + ", we're not departing planes on " + tsRequestRunway.text + " at the moment. Unable runway change.",
					callsignSpoken + ", we're not departing planes on " + tsRequestRunway.speak + " at the moment. Unable runway change.");

					atcComm.transmission.NewPhrase(callsignText + ", we're not departing aircraft on " + tsRequestRunway.text + " at the moment. Unable runway change.",
					callsignSpoken + ", we're not departing aircraft on " + tsRequestRunway.speak + " at the moment. Unable runway change.");

					return script;
				}

				//Requested existing active runway but is already current assigned runway
				if (requestRunway == TargetAircraft.FlightPlan.planDepartRunway)
				{
					atcComm = script.NewAtcCommunication();
					atcComm.transmission.NewPhrase(callsignText + ", " + tsRequestRunway.text + " is the runway you're already assigned for departure. Unable runway change.",
					callsignSpoken + ", " + tsRequestRunway.speak + "  is the runway you're already assigned for departure. Unable runway change.");

					return script;
				}

				//Ask confirm
				atcComm = script.NewAtcCommunication();
				atcComm.transmission.NewPhrase(callsignText + ", confirm departure runway change " + tsRequestRunway.text + "?",
				callsignSpoken + ", confirm departure runway change " + tsRequestRunway.speak + "?");

				pilotComm = script.NewPilotCommunication();
				action = pilotComm.NewAction(TargetAircraft, commonData, "Affirmative", true, "Affirmative, " + callsignText + ".", "Affirmative, " + callsignSpoken + ".");

				evaluator = action.parseEntry.NewEvaluator();
				evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, callsignNumber);
				evaluator.NewKeyword("affirm", KeywordParseRule.Exact, callsignNumber);
				evaluator.NewKeyword("afirm", KeywordParseRule.Exact, callsignNumber);
				evaluator.NewKeyword("yes", KeywordParseRule.Exact, callsignNumber);
				evaluator.atcResponse.NewPhrase(callsignText + ", I didn't get that, say again confirmation runway change.",
				callsignSpoken + ", I didn't get that, say again confirmation runway change.");

				// Only a successful affirmative pushes the departure change. As with arrivals, a
				// negative leaves the flight plan untouched.
				action.pushScriptOnSuccess = new DoDepartRunwayChangeScript(TargetAircraft, ControllerAI, false, requestRunway);

				action = pilotComm.NewAction(TargetAircraft, commonData, "Negative", true, "Negative, " + callsignText + ".", "Negative, " + callsignSpoken + ".");
				evaluator = action.parseEntry.NewEvaluator();
				evaluator.NewKeyword("negative", KeywordParseRule.Exact, callsignNumber);
				evaluator.NewKeyword("no", KeywordParseRule.Exact, callsignNumber);

				return script;
			}
		}

		/// <summary>
		/// Commits an approved arrival runway change: it announces approval, stores and locks the
		/// new destination runway, regenerates the destination plan, and expects a readback.
		/// </summary>
		public class DoArrivalRunwayChangeScript : ScriptGenerator
		{
			private TextSpeakPhrase tsRequestRunway;

			public DoArrivalRunwayChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string requestRunway)
			: base(targetAircraft, controllerAI, isProxy)
			{
				this.tsRequestRunway = new TextSpeakPhrase(requestRunway, StringUtilities.ParseSpokenRunway(requestRunway));
			}

			public override Script GenerateScript()
			{
				CommonData commonData = ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);
				AircraftStateFlags aircraftStateFlags = TargetAircraft.AircraftStateFlags;

				atcComm = script.NewAtcCommunication();
				atcComm.transmission.NewPhrase(callsignText + ", roger, change to " + tsRequestRunway.text + " approved. New instructions to follow.",
				callsignSpoken + ", roger, change to " + tsRequestRunway.speak + " approved. New instructions to follow.");

				// The runway is written to the flight plan before RegenerateDestinationPlan runs,
				// so the regeneration sees the new runway rather than the old one.
				TargetAircraft.FlightPlan.planDestRunway = tsRequestRunway.text;
				TargetAircraft.FlightPlan.lockRunwayAssignment = true;

				var airport = commonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDestinationIcao];

				FlightPlanningUtilities.main.RegenerateDestinationPlan(airport, TargetAircraft, ControllerAI.CommonData);

				// Clearing hasSpokenExpectStar also means a later runway request from this
				// aircraft is deferred at the first check of the main generator until the flag is
				// set again.
				aircraftStateFlags.hasSpokenExpectStar = false;
				aircraftStateFlags.forceExpectStar = true;

				var gen = ScriptCommon.ReturnGenericAcknowledge();

				pilotComm = script.NewPilotCommunication();
				action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true, "", "");
				action.transmission.NewPhrase("New landing runway " + tsRequestRunway.text + ", " + gen + ", " + callsignText + ".",
				"New landing runway " + tsRequestRunway.speak + ", " + gen + ",  " + callsignSpoken + ".");

				// passOnAnyResponse lets any pilot reply complete the readback.
				action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join).passOnAnyResponse = true;

				return script;
			}
		}

		/// <summary>
		/// Commits an approved departure runway change. It updates both the flight plan and the
		/// state flag's assigned runway, sets up departure regeneration, and marks the aircraft as
		/// holding an IFR clearance that mentions the new runway. It then pushes a fresh
		/// IfrClearanceScript.
		/// </summary>
		public class DoDepartRunwayChangeScript : ScriptGenerator
		{
			private TextSpeakPhrase tsRequestRunway;

			public DoDepartRunwayChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string requestRunway)
			: base(targetAircraft, controllerAI, isProxy)
			{
				this.tsRequestRunway = new TextSpeakPhrase(requestRunway, StringUtilities.ParseSpokenRunway(requestRunway));
			}

			public override Script GenerateScript()
			{
				CommonData commonData = ControllerAI.CommonData;

				Script script = new Script(OnScriptComplete);
				AircraftStateFlags aircraftStateFlags = TargetAircraft.AircraftStateFlags;

				atcComm = script.NewAtcCommunication();
				atcComm.transmission.NewPhrase(callsignText + ", roger, change to " + tsRequestRunway.text + " approved. New instructions to follow.",
				callsignSpoken + ", roger, change to " + tsRequestRunway.speak + " approved. New instructions to follow.");

				TargetAircraft.FlightPlan.planDepartRunway = tsRequestRunway.text;
				// assignedRunway is kept equal to planDepartRunway, so both places hold the new
				// identifier.
				TargetAircraft.AircraftStateFlags.assignedRunway = tsRequestRunway.text;

				var airport = commonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDepartureIcao];

				FlightPlanningUtilities.main.SetupDepartureRegeneration(airport, TargetAircraft, ControllerAI, true);

				aircraftStateFlags.stateNewRunwayInIfrClearance = true;
				aircraftStateFlags.hasIfrClearance = true;

				// Instead of a pilot readback here, the new clearance script is pushed to deliver
				// the updated route.
				EvaluatorCommunication newIfrClearanceComm = script.NewEvaluatorCommunication();
				newIfrClearanceComm.pushScriptOnStart = new IfrClearanceScript(TargetAircraft, ControllerAI, IsProxy, false, string.Empty, string.Empty, true);

				return script;
			}
		}
	}
}
