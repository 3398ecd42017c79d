/*
 * Turns a new speech transcription into a request for the player's tuned controller AI. For each
 * transcription it builds a BestFitParser from the action stack's request actions, picks a
 * matching action, and then either submits that action's request or reports the phrase as not
 * understood. The handler is attached in OnEnable and detached in OnDisable.
 */
using System.Collections.Generic;
using AICommunicationSystem;
using UnityEngine;

public class PlayerActionController : MonoBehaviour
{
	[SerializeField]
	private PlayerAircraft playerAircraft;

	[SerializeField]
	private PlayerActionStack actionStack;

	[SerializeField]
	private StringEvent onNewSpeechTranscription;

	[SerializeField]
	private StringValue requestSubmitted;

	[SerializeField]
	private SpeechTranscription speechTranscription;

	[SerializeField]
	private AudioSFXEvent onSpeechRecognized;

	private void NewSpeechTranscription(string transcription)
	{
		// While response actions are pending, request parsing is blocked and the transcription is
		// dropped.
		if (actionStack.HasResponses)
		{
			return;
		}
		BestFitParser bestFitParser = new BestFitParser();
		Dictionary<string, PlayerAction> actionsByName = new Dictionary<string, PlayerAction>();
		foreach (PlayerAction requestAction in actionStack.RequestActions)
		{
			// Request actions arrive sorted by ascending priority, so for a repeated name only the
			// first, lowest-priority-value entry is kept.
			if (actionsByName.ContainsKey(requestAction.actionName))
			{
				continue;
			}
			actionsByName.Add(requestAction.actionName, requestAction);
			foreach (ParseEvaluator parseEvaluator in requestAction.parseEntry.parseEvaluators)
			{
				List<string> keywords = new List<string>();
				foreach (string item in parseEvaluator.ReturnKeywordsStrings())
				{
					keywords.Add(item);
					// Each multi-word keyword also gets a second alternative passed through
					// RemovePunctuationAndSpaces.
					if (StringUtilities.CountWordsInString(item) > 1)
					{
						keywords.Add(StringUtilities.RemovePunctuationAndSpaces(item));
					}
				}
				bestFitParser.AddKeywordAlternatives(requestAction.actionName, keywords, parseEvaluator.isRequired);
			}
		}
		BestFitResult bestFit = new BestFitResult(string.Empty, 0);
		bool sentenceFound = false;
		// A candidate whose action sets passIfAnyEvaluatorsFound wins at once, taken in the order
		// GetAllPossibleForText returns them, before any best-fit scoring.
		foreach (BestFitResult candidate in bestFitParser.GetAllPossibleForText(transcription))
		{
			if (actionsByName.ContainsKey(candidate.ParserName) && actionsByName[candidate.ParserName].passIfAnyEvaluatorsFound)
			{
				sentenceFound = true;
				bestFit.ParserName = candidate.ParserName;
				break;
			}
		}
		if (!sentenceFound)
		{
			bestFit = bestFitParser.GetBestFitForText(transcription);
			sentenceFound = true;
			if (bestFit == null)
			{
				sentenceFound = false;
			}
			// A best fit that names an action missing from the map counts as no match.
			if (sentenceFound && !actionsByName.ContainsKey(bestFit.ParserName))
			{
				sentenceFound = false;
			}
		}
		if (!sentenceFound)
		{
			// With no controller tuned, the unmatched transcription is only cleared and no request
			// is sent.
			if (playerAircraft.TunedControllerAI == null)
			{
				speechTranscription.ClearTranscription();
			}
			else
			{
				requestSubmitted.SetValue("Request not Understood");
				playerAircraft.TunedControllerAI.AddRequest(new NotRecognizedRequest(playerAircraft));
			}
		}
		else
		{
			onSpeechRecognized.Invoke();
			PlayerAction playerAction = actionsByName[bestFit.ParserName];
			requestSubmitted.SetValue(playerAction.actionName);
			playerAircraft.TunedControllerAI.AddRequest(playerAction.ReturnRequest());
		}
	}

	protected void OnEnable()
	{
		onNewSpeechTranscription.OnEvent += NewSpeechTranscription;
	}

	protected void OnDisable()
	{
		onNewSpeechTranscription.OnEvent -= NewSpeechTranscription;
	}
}
