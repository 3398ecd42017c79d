using UnityEngine;

namespace AICommunicationSystem
{
	/// <summary>
	/// A condition an aircraft must meet before a controller handles it; a controller lists its
	/// requisites and handles an aircraft only when every one of them succeeds.
	/// </summary>
	public abstract class TaskRequisite : ScriptableObject
	{
		public abstract bool ReturnRequisiteSuccess(Aircraft aircraft);
	}
}
