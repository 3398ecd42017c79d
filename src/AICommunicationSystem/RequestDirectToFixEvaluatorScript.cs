/*
 * Handles a pilot's request to go direct to a fix. After the landing-phase check and the optional
 * callsign check, it matches the transcribed words against the flight plan's waypoints. A found
 * name pushes RequestDirectToFixHandlerScript with that waypoint; no match pushes the say-waypoint
 * script. Matching first tries an exact word match, then rebuilds the text with phonetic letters
 * and asks PhoneticMatcher for the closest waypoint name.
 */
using UnityEngine;

using System.Collections.Generic;
using System.Text;
using static Phraseology;

namespace AICommunicationSystem
{
  public class RequestDirectToFixEvaluatorScript : ScriptGenerator
  {
    /// <summary>
    /// isRepeat is only passed on to the say-waypoint script; skipCallsign omits the callsign
    /// evaluator.
    /// </summary>
    private bool isRepeat;
    private bool skipCallsign;
    public RequestDirectToFixEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign = false, bool isRepeat = false) : base(targetAircraft, controllerAI, isProxy)
    {
      this.isRepeat = isRepeat;
      this.skipCallsign = skipCallsign;
    }

    public override Script GenerateScript()
    {
      CommonData data = ControllerAI.CommonData;

      var script = new Script(OnScriptComplete);
      AircraftStateFlags aFlags = TargetAircraft.AircraftStateFlags;
      //If we've started our land config and waypoint logic, this isn't an authorized instruction
      if (aFlags.isLandingPhase)
      {
        atcComm = script.NewAtcCommunication(false);
        atcComm.transmission.NewPhrase(callsignText + ", unable direct at this time.", callsignSpoken + ", unable direct at this time.");
        return script;
      }

      //This code will evaluate whether the response is for this callsign. If it is not, it will continue and run the delegate.
      EvaluatorCommunication evalComm;
      // A missing callsign pushes the say-callsign script.
      if (!skipCallsign)
      {
        evalComm = script.NewEvaluatorCommunication(false);
        evaluator = evalComm.NewEvaluator(true, 0, "", ElementAppendRule.Join);
        evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExact, "");
        evaluator.pushScriptOnFailure = new RequestDirectToFixSayCallsignScript(TargetAircraft, ControllerAI, IsProxy);
      }

      List<string> cachedWords = ControllerAI.CommonData.SpeechTranscription.Words;
      if (cachedWords.Count == 0)
      {
        cachedWords = ControllerAI.CommonData.SpeechTranscription.LastWords;
      }

      // Matching runs while the script is being built, on the current words, or on LastWords when
      // those are empty.
      string resultWp = MatchWaypointFromTranscription(TargetAircraft, cachedWords, callsignNumber);
      evalComm = script.NewEvaluatorCommunication(false);
      if (string.IsNullOrEmpty(resultWp))
      {
        evalComm.pushScriptOnStart = new RequestDirectToFixSayWaypointScript(TargetAircraft, ControllerAI, IsProxy, isRepeat);
      }
      else
      {
        //We can do it.
        Waypoint resultNav = TargetAircraft.FlightPlan.ReturnCompletePath(false).Waypoints.Find(c => c.nameId == resultWp);
        evalComm.pushScriptOnStart = new RequestDirectToFixHandlerScript(TargetAircraft, ControllerAI, IsProxy, resultNav);
      }
      return script;
    }

    /// <summary>
    /// Returns a waypoint nameId from the flight plan, or an empty string. Go-around, runway and
    /// off-plan waypoints are never candidates.
    /// </summary>
    public static string MatchWaypointFromTranscription(Aircraft aircraft, List<string> cachedWords, string callsignNumber)
    {
      if (cachedWords.Count == 0)
      {
        return string.Empty;
      }
      StringBuilder sb = new StringBuilder();
      WaypointPath flightPlanPath = aircraft.FlightPlan.ReturnCompletePath(false);
      foreach (string operativeWord in cachedWords)
      {
        flightPlanPath = aircraft.FlightPlan.ReturnCompletePath(false);
        //Sometimes, when ChatGPT messes up, it will give a single word in the list that matches.
        //If we get a match, we don't need to do anything else.
        foreach (Waypoint node in flightPlanPath.Waypoints)
        {
          if (!node.isInFlightPlan || node.isGoAround || node.isRunway)
          {
            continue;
          }
          // This is an exact, case-sensitive string comparison, and the first matching word wins.
          if (node.nameId == operativeWord)
          {
            return node.nameId;
          }
        }
      }

      //If we didn't get a match, we'll try distinguishing letters from numbers.
      //This helps avoid confusion like "a3" to "30", or "G 060" to "GO60"
      foreach (string operativeWord in cachedWords)
      {
        string word = operativeWord.ToLower();
        int lengthBefore = word.Length;
        string phonetics = StringUtilities.ReturnPhoneticLetter(word);
        // A change in length means ReturnPhoneticLetter converted the word, so the converted form
        // is used; otherwise the original casing is kept.
        if (phonetics.Length != lengthBefore)
        {
          word = phonetics;
        }
        else
        {
          word = operativeWord;
        }
        word = StringUtilities.CapitalizeIndividualLetters(word);
        sb.Append(word);
        sb.Append(" ");
      }

      string result = sb.ToString();
      if (string.IsNullOrEmpty(result))
      {
        return string.Empty;
      }

      if (!string.IsNullOrEmpty(callsignNumber))
      {
        // Unlike the altitude parser, this removes the callsign number wherever it appears, not
        // only between spaces.
        result = result.Replace(callsignNumber, string.Empty);
      }

      // "direct to fix" is replaced before "direct to", so no stray "fix" is left behind.
      result = result.Replace("direct to fix", "direct");
      result = result.Replace("direct 2", "direct");
      result = result.Replace("direct to", "direct");
      result = result.Replace("direct2", "direct");
      result = result.Replace("directto", "direct");
      result = result.Replace("directtofix", "direct");

      result = StringUtilities.ConcatenateNumbersAndCapitalLetters(result);

      List<string> extractedWaypointNames = new List<string>();
      foreach (Waypoint wp in flightPlanPath.Waypoints)
      {
        if (!wp.isInFlightPlan)
        {
          continue;
        }
        if (wp.isGoAround || wp.isRunway)
        {
          continue;
        }
        extractedWaypointNames.Add(wp.nameId);
      }
      // With a single word, the raw word is matched directly; with more, PhoneticMatcher picks the
      // operative word from the cleaned text.
      string candidateWord = cachedWords.Count == 1 ? cachedWords[0] : PhoneticMatcher.FindOperativeWord(result);
      if (string.IsNullOrEmpty(candidateWord))
      {
        return string.Empty;
      }

      PhoneticMatcher matcher = new PhoneticMatcher(extractedWaypointNames);
      return matcher.FindBestMatch(candidateWord);
    }
  }
}
