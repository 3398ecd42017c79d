/*
 * Handles a pilot's request for a new altitude as a chain of scripts. Each GenerateScript returns
 * a Script whose evaluators or actions push the next generator on success, failure or start. The
 * evaluator checks the landing phase and the callsign, then either asks for the altitude or goes
 * straight to parsing it. RequestAltitudeChangeSayAltitude offers seven altitude choices of the
 * required parity and loops back to itself after a failed parse.
 * RequestAltitudeChangeParseAltitude reads the cached transcription and rejects invalid levels. On
 * confirmation it pushes a generator that writes the new level into the flight plan and state
 * flags.
 */
using UnityEngine;

using static Phraseology;
using static AltitudeUtilities;
using static TransformUtilities;
using static AICommunicationSystem.ScriptCommon;

using System.Text;
using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
  /// <summary>
  /// Entry point that decides how a spoken altitude request is routed before any altitude is
  /// parsed.
  /// </summary>
  public class RequestAltitudeChangeEvaluatorScript : ScriptGenerator
  {
    public RequestAltitudeChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    { }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);
      //If we've started our land config and waypoint logic, this isn't an authorized instruction
      if (TargetAircraft.AircraftStateFlags.isLandingPhase)
      {
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", unable altitude change at this time.", callsignSpoken + ", unable altitude change at this time.");
        return script;
      }

      //This code will evaluate whether the response is for this callsign. If it is not, it will continue and run the delegate.
      EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(false);
      // The first evaluator requires the aircraft's callsign. A miss pushes the say-callsign
      // script instead of the altitude checks.
      evaluator = evalComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
      evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");
      evaluator.pushScriptOnFailure = new RequestAltitudeChangeSayCallsignScript(TargetAircraft, ControllerAI, false);

      //New evaluator
      evaluator = evalComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
      evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XXXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XXXXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("flight level", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("level", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("FL", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("thousand", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("hundred", KeywordParseRule.Exact, "");
      // The say-altitude script is built with sayAgainAlt false, so it opens with the plain "say
      // new altitude" request rather than a say-again.
      evaluator.pushScriptOnFailure = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, false, false);
      evaluator.pushScriptOnSuccess = new RequestAltitudeChangeParseAltitude(TargetAircraft, ControllerAI, IsProxy);
      return script;
    }
  }

  //This script sets up the command to say the callsign
  public class RequestAltitudeChangeSayCallsignScript : ScriptGenerator
  {
    public RequestAltitudeChangeSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    { }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);
      atcComm = script.NewAtcCommunication(false);
      // The call is addressed generically because the caller's callsign is the unknown.
      atcComm.transmission.NewPhrase("Aircraft calling for new altitude, say callsign.", "Aircraft calling for new altitude, say callsign.");
      pilotComm = script.NewPilotCommunication(false);

      //New pilot action
      action = pilotComm.NewAction(TargetAircraft, data, "Say Callsign", true, callsignText + ".", callsignSpoken);
      // If the callsign keyword is not heard, the atcResponse repeats the request.
      evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
      evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");
      evaluator.atcResponse.NewPhrase("Aircraft calling for new altitude, say callsign.");

      // This evaluator communication is created with true, unlike the one in the evaluator script.
      // Its keywords add one- and two-character X patterns and omit plain "level".
      EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);

      //New evaluator
      evaluator = evalComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
      evaluator.NewKeyword("X", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XXXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XXXXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("flight level", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("FL", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("thousand", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("hundred", KeywordParseRule.Exact, "");
      evaluator.pushScriptOnFailure = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, false, false);
      evaluator.pushScriptOnSuccess = new RequestAltitudeChangeParseAltitude(TargetAircraft, ControllerAI, IsProxy);
      return script;
    }
  }

  /// <summary>
  /// Asks for an altitude and offers seven ready-made requests. The two flags choose the opening
  /// line, or drop it when the previous script has already spoken.
  /// </summary>
  public class RequestAltitudeChangeSayAltitude : ScriptGenerator
  {
    /// <summary>
    /// True after a failed parse, which selects the "say again altitude" phrases.
    /// </summary>
    private bool sayAgainAlt;
    /// <summary>
    /// True when the calling script has already transmitted its own rejection, so no controller
    /// line is added here.
    /// </summary>
    private bool skipAllAtcComms;
    public RequestAltitudeChangeSayAltitude(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool sayAgainAlt, bool skipAllAtcComms = false) : base(targetAircraft, controllerAI, isProxy)
    {
      this.sayAgainAlt = sayAgainAlt;
      this.skipAllAtcComms = skipAllAtcComms;
    }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      Script script = new Script(OnScriptComplete);
      if (!skipAllAtcComms && sayAgainAlt)
      {
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", I didn't get that altitude. Say again altitude.", callsignSpoken + ", I didn't get that altitude. Say again altitude.");
        atcComm.transmission.NewPhrase(callsignText + ", you broke up. Say again altitude.", callsignSpoken + ", you broke up. Say again altitude.");
      }
      else if (!skipAllAtcComms)
      {
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", roger, say new altitude.", callsignSpoken + ", roger, say new altitude.");
      }
      pilotComm = script.NewPilotCommunication(false);
      pilotComm.suppressAutoRespond = true;

      AircraftStateFlags asFlags = TargetAircraft.AircraftStateFlags;
      // planCruiseLevelFeet must hold a whole number of feet, because int.Parse throws on anything
      // else.
      int cruiseAssigned = int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);
      // The base altitude is the assigned altitude once cruise is reached, and the planned cruise
      // level before that.
      int alt = asFlags.hasReachedCruise ? asFlags.assignedAltitude : cruiseAssigned;

      string departureIcao = TargetAircraft.FlightPlan.planDepartureIcao;
      string destinationIcao = TargetAircraft.FlightPlan.planDestinationIcao;
      Airport departureAirport = data.AirportData.AirportsByIcao[departureIcao];
      Airport destinationAirport = data.AirportData.AirportsByIcao[destinationIcao];
      // Parity follows the bearing from the departure airport to the destination airport, not the
      // aircraft's current heading.
      float headingDegrees = WorldCoordBearingBetween(departureAirport.WorldCoord, destinationAirport.WorldCoord);
      bool isEven = IsFlightLevelEven(headingDegrees, TargetAircraft);
      // Forces the thousands digit of the base altitude to the required parity by stepping down
      // 1000 ft. With even parity, 35000 becomes 34000; with odd parity, 36000 becomes 35000.
      // Integer division means 35500 counts as 35 and becomes 34500.
      if (isEven)
      {
        if ((((alt / 1000) % 2) != 0))
        {
          alt -= 1000;
        }
      }
      else
      {
        if ((((alt / 1000) % 2) == 0))
        {
          alt -= 1000;
        }
      }

      // Below 5000 ft, the offers start from the aircraft's actual altitude and rise in 1000 ft
      // steps. Above that, they start 6000 ft under the base and rise in 2000 ft steps, which
      // keeps the base's parity.
      bool isLowAltitude = alt < 5000;

      // Example: a base of 34000 (even) gives a start of 28000, and the offers run from 28000 to
      // 40000. A base of 3000 with the aircraft at 2600 ft gives max(2000, -400) = 2000, and the
      // offers run from 2000 to 8000. The floors of 2000 and 3000 match even and odd parity.
      int altitudeSelectedMin = isLowAltitude ? Mathf.Max(2000, Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude) - 3000) : Mathf.Max(isEven ? 2000 : 3000, alt - 6000);
      int transitionLevel = TargetAircraft.ReturnClosestAirport().transitionLevel;
      // Seven iterations, i from 0 to 6. Each adds one pilot action labelled with the altitude
      // text and transmitting "Request <altitude>, <callsign>".
      for (int i = 0; i <= 6; i++)
      {
        TextSpeakPhrase tAlt = StringUtilities.ReturnAltitudeDynamic(altitudeSelectedMin, transitionLevel, ControllerAI.Region, out bool _);

        //New pilot action
        action = pilotComm.NewAction(TargetAircraft, data, tAlt.text, true, "Request " + tAlt.text + ", " + callsignText + ".", "Request " + tAlt.speak + ", " + callsignSpoken + ".");
        action.cacheTranscription = true;
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        altitudeSelectedMin += isLowAltitude ? 1000 : 2000;
      }

      EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);

      //New evaluator
      evaluator = evalComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
      evaluator.NewKeyword("X", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XXXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("XXXXX", KeywordParseRule.NumericFormat, callsignNumber);
      evaluator.NewKeyword("flight level", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("level", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("FL", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("thousand", KeywordParseRule.Exact, "");
      evaluator.NewKeyword("hundred", KeywordParseRule.Exact, "");
      // A failed parse re-enters this script with sayAgainAlt true, so repeated misses keep asking
      // "say again altitude".
      evaluator.pushScriptOnFailure = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, true, false);
      evaluator.pushScriptOnSuccess = new RequestAltitudeChangeParseAltitude(TargetAircraft, ControllerAI, IsProxy);

      return script;
    }
  }

  /// <summary>
  /// Turns the transcribed words into a target altitude, then rejects it, explains why, or asks the
  /// pilot to confirm it.
  /// </summary>
  public class RequestAltitudeChangeParseAltitude : ScriptGenerator
  {
    public RequestAltitudeChangeParseAltitude(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
    {
    }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      Script script = new Script(OnScriptComplete);
      // The current words are used first; LastWords is the fallback when the current list is
      // empty.
      List<string> cachedWords = ControllerAI.CommonData.SpeechTranscription.Words;

      if (cachedWords.Count == 0)
      {
        cachedWords = ControllerAI.CommonData.SpeechTranscription.LastWords;
      }
      (string operativeAlt, string resultAlt) resultTuple = ReturnOperativeAltitude(cachedWords);
      string operativeAltitude = resultTuple.operativeAlt;
      string resultAltitude = resultTuple.resultAlt;
      // When no altitude is found, the script's only content is an evaluator communication whose
      // start pushes the say-again prompt.
      if (string.IsNullOrEmpty(operativeAltitude))
      {
        EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(false);
        evalComm.pushScriptOnStart = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, true, false);
        return script;
      }
      EventLogger.Log("Cached transcripton: " + resultAltitude);
      EventLogger.Log(operativeAltitude);
      // A parsed altitude of "0" gets its own reply here, so the follow-up script is told to skip
      // its controller line.
      if (operativeAltitude == "0")
      {
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", that's a bit too low...let's try again.", callsignSpoken + ", that's a bit too low...let's try again.");

        EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(false);
        evalComm.pushScriptOnStart = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, true, true);
        return script;
      }
      // The flag is read from the cleaned text, where an FL word containing digits has already
      // been expanded, e.g. "FL350" becomes "Flight Level 350".
      bool isFlightLevel = resultAltitude.Contains("flight level", StringComparison.OrdinalIgnoreCase);
      // WordsToNumbers followed by RemoveSpacesBeforeNumbers must leave a plain integer string, or
      // int.Parse throws.
      int parsedAltitude = int.Parse(StringUtilities.RemoveSpacesBeforeNumbers(operativeAltitude.WordsToNumbers()));
      int newAltitudeFeet = parsedAltitude;
      // Flight levels are in hundreds of feet: FL350 parses to 350 and becomes 35000.
      if (isFlightLevel)
      {
        newAltitudeFeet = parsedAltitude * 100;
      }

      int transitionLevel = TargetAircraft.ReturnClosestAirport().transitionLevel;
      // tsNewAlt holds the text and spoken forms of the altitude, formatted with the closest
      // airport's transition level and the controller's region.
      TextSpeakPhrase tsNewAlt = StringUtilities.ReturnAltitudeDynamic(newAltitudeFeet, transitionLevel, ControllerAI.Region, out bool _);

      //We don't need to do all this work if we're flying to this altitude anyway. Or this is a malformed command.
      AircraftStateFlags asFlags = TargetAircraft.AircraftStateFlags;
      // The reference is the current rounded altitude once cruise is reached, and the planned
      // cruise level before that, with a margin of 500. Example: a plan of 35000 and a request for
      // FL350 gets the "already your assigned cruise level" reply and no confirmation.
      if (ReturnWithinAltitude(asFlags.hasReachedCruise ? Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude) : int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet), newAltitudeFeet, 500))
      {
        atcComm = script.NewAtcCommunication(false);
        if (asFlags.hasReachedCruise)
        {
          atcComm.transmission.NewPhrase(callsignText + ", you are already at " + tsNewAlt.text + ". So, go ahead and stay there.", callsignSpoken + ",  you are already at " + tsNewAlt.speak + ". So, go ahead and stay there.");
          atcComm.transmission.NewPhrase(callsignText + ", " + tsNewAlt.text + " is your current altitude. Maybe check your equipment?", callsignSpoken + ", " + tsNewAlt.speak + " is your current altitude. Maybe check your equipment?");
        }
        else
        {
          atcComm.transmission.NewPhrase(callsignText + ", " + tsNewAlt.text + " is already your assigned cruise level.", callsignSpoken + ", " + tsNewAlt.speak + " is already your assigned cruise level.");
        }
        return script;
      }
      string departureIcao = TargetAircraft.FlightPlan.planDepartureIcao;
      string destinationIcao = TargetAircraft.FlightPlan.planDestinationIcao;
      Airport departureAirport = data.AirportData.AirportsByIcao[departureIcao];
      Airport destinationAirport = data.AirportData.AirportsByIcao[destinationIcao];
      float headingDegrees = WorldCoordBearingBetween(departureAirport.WorldCoord, destinationAirport.WorldCoord);

      // Parity uses the altitude rounded to thousands, with a floor of 1 so that values rounding
      // to zero count as odd. A value rounding to 36000 gives 36 (even); 35000 gives 35 (odd).
      bool altNumberIsEven = Mathf.Max(1, newAltitudeFeet.RoundToNearestThousand() / 1000) % 2 == 0;
      bool aircraftIsEven = IsFlightLevelEven(headingDegrees, TargetAircraft);
      // On a mismatch, the reply names the bearing direction and the required parity, then
      // restarts the say-altitude step without a second controller line.
      if (aircraftIsEven != altNumberIsEven)
      {
        string altBool = altNumberIsEven ? "even" : "odd";
        string traveling = aircraftIsEven ? "even" : "odd";
        string direction = StringUtilities.GetCompassDirectionCardinal(headingDegrees);
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", unable. Your flight is to the " + direction + " and " + tsNewAlt.text + " is an " + altBool + " numbered flight level. Please pick an " + traveling + " altitude.", callsignSpoken + ", unable Your flight is to the " + direction + " and " + tsNewAlt.speak + " is an " + altBool + " numbered flight level. Please pick an " + traveling + " altitude.");

        EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(false);
        evalComm.pushScriptOnStart = new RequestAltitudeChangeSayAltitude(TargetAircraft, ControllerAI, IsProxy, true, true);
        return script;
      }
      Phraseology phrase = ControllerAI.Region;
      // Checks run in order: an existing descent instruction or STAR refuses the change, then
      // anything above 45000 ft is refused. Only the remaining requests reach the confirmation.
      if (asFlags.hasDescentInstruction || asFlags.hasEnteredStar)
      {
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", unable " + tsNewAlt.text + " at this time.", callsignSpoken + ", unable " + tsNewAlt.speak + " at this time.");
      }
      else if (newAltitudeFeet > 45000)//Anything greater is impossible
      {
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", are you in a rocket ship? Unable " + tsNewAlt.text + " at this time.", callsignSpoken + ", are you in a rocket ship? Unable " + tsNewAlt.speak + " at this time.");
      }
      else
      {//At this point, this is a valid request
        // " cruise" is inserted only before cruise is reached, which matches the generator chosen
        // below.
        string appendText = asFlags.hasReachedCruise ? string.Empty : " cruise";
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", confirm new" + appendText + " altitude " + tsNewAlt.text + "?", callsignSpoken + ", confirm new" + appendText + " altitude " + tsNewAlt.speak + "?");
        pilotComm = script.NewPilotCommunication(false);
        action = pilotComm.NewAction(TargetAircraft, data, "Affirmative", true, "Affirmative, " + callsignText + ".", "Affirmative, " + callsignSpoken + ".");
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        // "affirmative", "affirm", the spelling "afirm" and "yes" all count as confirmation.
        // Anything else makes atcResponse ask again.
        evaluator.NewKeyword("affirmative", KeywordParseRule.Exact, callsignNumber);
        evaluator.NewKeyword("affirm", KeywordParseRule.Exact, callsignNumber);
        evaluator.NewKeyword("afirm", KeywordParseRule.Exact, callsignNumber);
        evaluator.NewKeyword("yes", KeywordParseRule.Exact, callsignNumber);
        evaluator.atcResponse.NewPhrase(callsignText + ", I didn't get that, say again confirmation.", callsignSpoken + ", I didn't get that, say again confirmation.");
        // After cruise is reached, the change also sets assignedAltitude; before that, only the
        // planned cruise level changes.
        if (asFlags.hasReachedCruise)
        {
          action.pushScriptOnSuccess = new DoAltitudeChange(TargetAircraft, ControllerAI, IsProxy, newAltitudeFeet, tsNewAlt);
        }
        else
        {
          action.pushScriptOnSuccess = new DoAltitudeChangeCruiseLevel(TargetAircraft, ControllerAI, IsProxy, newAltitudeFeet, tsNewAlt);
        }

        // "negative" or "no" selects this action, which pushes no further script.
        action = pilotComm.NewAction(TargetAircraft, data, "Negative", true, "Negative, " + callsignText + ".", "Negative, " + callsignSpoken + ".");
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        evaluator.NewKeyword("negative", KeywordParseRule.Exact, callsignNumber);
        evaluator.NewKeyword("no", KeywordParseRule.Exact, callsignNumber);
      }

      return script;
    }

    /// <summary>
    /// Builds a cleaned sentence from the words and asks PhoneticMatcher for the altitude in it,
    /// returning the match and the cleaned text. The text is rebuilt and re-matched after each
    /// word, so the returned pair reflects the last word processed. If every word is a skipped
    /// single digit, both values stay empty.
    /// </summary>
    private (string, string) ReturnOperativeAltitude(List<string> words)
    {
      if (words.Count == 0)
      {
        return (string.Empty, string.Empty);
      }
      StringBuilder sb = new StringBuilder();
      string matchedAlt = string.Empty;
      string result = string.Empty;
      foreach (string word in words)
      {
        string operativeWord = word;

        //If we just have a single digit, skip. It might be part of a multi-digit flight level stream + a callsign.
        //e.g. Climb to FL 350 Speedbird 1, x
        if (operativeWord == "1" || operativeWord == "2" || operativeWord == "3" || operativeWord == "4" || operativeWord == "5" || operativeWord == "6" || operativeWord == "7" || operativeWord == "8" || operativeWord == "9")
        {
          continue;
        }

        // Only an FL inside a word that also has digits is expanded, so "FL350" becomes "Flight
        // Level 350" while a bare "FL" stays as it is.
        if (operativeWord.Contains("FL") && StringUtilities.ReturnHasNumbersInString(word))
        {
          operativeWord = operativeWord.Replace("FL", "Flight Level ");
        }
        sb.Append(operativeWord);
        sb.Append(" ");
        // sb keeps the raw words, and the replacements below act on a fresh copy each pass, so
        // they are reapplied to the full text every time.
        result = sb.ToString();
        if (string.IsNullOrEmpty(result))
        {
          return (string.Empty, string.Empty);
        }

        //Remove punctuation
        result = result.Replace(",", string.Empty, StringComparison.OrdinalIgnoreCase);

        //Correct grouping of these characters
        result = result.Replace("climb 2 ", "climb to ", StringComparison.OrdinalIgnoreCase);
        result = result.Replace("descend 2 ", "descend to ", StringComparison.OrdinalIgnoreCase);
        result = result.Replace("descent 2 ", "descent to ", StringComparison.OrdinalIgnoreCase);

        //This should strip out a callsign if the transcription came in dirty (likely use case, as the command is prefixed by the callsign)
        //Only if it is surrounded by whitespace - likely from the evaluator stage.
        if (!string.IsNullOrEmpty(callsignNumber))
        {
          result = result.Replace(" " + callsignNumber + " ", string.Empty);
        }

        //Check for duplication as an anomaly. (Yes, really)
        result = StringUtilities.RemoveCommaAnomalies(result);

        matchedAlt = PhoneticMatcher.FindAltitude(result);
      }
      return (matchedAlt, result);
    }

    /// <summary>
    /// Applies a confirmed altitude after cruise is reached: it writes the altitude to the plan and
    /// the assigned altitude, clears hasReachedCruise, then gives the instruction and expects a
    /// readback.
    /// </summary>
    public class DoAltitudeChange : ScriptGenerator
    {
      TextSpeakPhrase tsNewAlt;
      int newAltitudeFeet;
      public DoAltitudeChange(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, int newAltitudeFeet, TextSpeakPhrase tsNewAlt) : base(targetAircraft, controllerAI, isProxy)
      {
        this.newAltitudeFeet = newAltitudeFeet;
        this.tsNewAlt = tsNewAlt;
      }

      public override Script GenerateScript()
      {
        CommonData data = ControllerAI.CommonData;

        var script = new Script(OnScriptComplete);
        AircraftStateFlags aFlags = TargetAircraft.AircraftStateFlags;
        FlightPlan fPlan = TargetAircraft.FlightPlan;
        Phraseology phrase = ControllerAI.Region;
        // These writes happen before ReturnClimbDescendFromAssignedAlt is called, so that call
        // sees the updated values.
        fPlan.planCruiseLevelFeet = newAltitudeFeet.ToString();
        aFlags.assignedAltitude = newAltitudeFeet;
        aFlags.hasReachedCruise = false;
        string greaterLess = ReturnClimbDescendFromAssignedAlt(TargetAircraft, phrase);
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", roger, " + greaterLess + " " + tsNewAlt.text + ".", callsignSpoken + ", roger, " + greaterLess + " " + tsNewAlt.speak + ".");
        pilotComm = script.NewPilotCommunication(false);
        // The action's own text is left empty. The readback is added on the next line so that it
        // can start with the capitalized climb or descend word.
        action = pilotComm.NewAction(TargetAircraft, data, acknowledgeInstruction, true, "", "");
        action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(greaterLess) + " " + tsNewAlt.text + ", " + callsignText + ".", StringUtilities.CapitalizeFirstInSentence(greaterLess) + " " + tsNewAlt.speak + ", " + callsignSpoken + ".");
        evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        // The pilot readback must contain the altitude numbers. If it does not, the
        // controller repeats the instruction.
        evaluator.NewKeyword(tsNewAlt.text ?? "", KeywordParseRule.NumericExact, "");
        evaluator.atcResponse.NewPhrase("Negative, " + greaterLess + " " + tsNewAlt.text + ".", "Negative, " + greaterLess + " " + tsNewAlt.speak + ".");

        return script;
      }
    }

    /// <summary>
    /// Applies a confirmed change before cruise is reached. Only the planned cruise level and
    /// hasReachedCruise change; assignedAltitude is left as it is, and no readback is required.
    /// </summary>
    public class DoAltitudeChangeCruiseLevel : ScriptGenerator
    {
      TextSpeakPhrase tsNewAlt;
      int newAltitudeFeet;
      public DoAltitudeChangeCruiseLevel(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, int newAltitudeFeet, TextSpeakPhrase tsNewAlt) : base(targetAircraft, controllerAI, isProxy)
      {
        this.newAltitudeFeet = newAltitudeFeet;
        this.tsNewAlt = tsNewAlt;
      }

      public override Script GenerateScript()
      {
        CommonData data = ControllerAI.CommonData;

        var script = new Script(OnScriptComplete);

        AircraftStateFlags aFlags = TargetAircraft.AircraftStateFlags;
        FlightPlan fPlan = TargetAircraft.FlightPlan;
        fPlan.planCruiseLevelFeet = newAltitudeFeet.ToString();
        aFlags.hasReachedCruise = false;
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", roger, new cruise altitude " + tsNewAlt.text + ".", callsignSpoken + ", roger, new cruise altitude " + tsNewAlt.speak + ".");
        return script;
      }
    }

  }
}
