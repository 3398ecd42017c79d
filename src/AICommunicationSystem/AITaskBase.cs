/*
 * Abstract ScriptableObject base for AI controller tasks: by default OnEvaluate yields no script
 * and CanRun always allows running, while each subclass must supply its own player request
 * actions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem
{
	public abstract class AITaskBase : ScriptableObject, IAITask
	{
		[field: SerializeField] public float DutyCycle { get; private set; } = 1;

		public virtual (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAi, bool isProxy)
		{
			return (false, null, null);
		}

		public virtual bool CanRun(ControllerAI atcAi)
		{
			return true;
		}

		public abstract List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAi, CommonData commonData);
	}
}
