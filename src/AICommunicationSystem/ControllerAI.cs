/*
 * Runs one radio controller position: it keeps the aircraft registered on its frequency, tracks
 * which of them have announced or been handed off, and each frame polls its AI tasks, each on its
 * own timer, to decide whether to start a transmission. Initialize must run first; it builds the
 * active task list, adds proxy tasks for frequencies the airport lacks, and creates one scheduler
 * per task in the same order. When a task yields a script, the controller switches to
 * Communicating and hands the script to ControllerAICommunicator, which calls
 * CommunicationComplete to return it to Evaluating. Player aircraft pull selectable actions from
 * the same tasks, and the controller destroys itself after staying empty long enough.
 */
using Speech;
using FrequencyManagement;
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using static AICommunicationSystem.ControllerAICommunicator;
using Unity.Mathematics;

namespace AICommunicationSystem
{
    public class ControllerAI : MonoBehaviour
    {
        /// <summary>
        /// Evaluating means idle, with Update polling tasks; Communicating means StateMachine is
        /// running a script, which blocks new tasks and keeps the cooldown from starting.
        /// </summary>
        public enum AIState
        {
            Evaluating,
            Communicating,
        }

        /// <summary>
        /// Null when the controller was set up without an airport; members below check for that and
        /// fall back to WorldPos or skip the work.
        /// </summary>
        public Airport Airport { get; private set; }
        [field: SerializeField]
        public CommDetails CommDetails { get; private set; }
        [field: SerializeField]
        public Phraseology Region { get; private set; }
        [field: SerializeField]
        public WorldPosition WorldPos { get; private set; }
        [field: SerializeField]
        public RadioCommunicationProperties RadioProperties { get; private set; } = new RadioCommunicationProperties();
        [field: SerializeField]
        public AIState State { get; private set; }
        /// <summary>
        /// Set in Initialize from the frequency; a centre never receives proxy tasks.
        /// </summary>
        [field: SerializeField]
        public bool IsCenter { get; private set; }
        [field: SerializeField]
        public bool IsUnicom { get; private set; }
        [field: SerializeField]
        public ControllerAICommunicator StateMachine { get; private set; }
        [field: SerializeField]
        public CommonData CommonData { get; private set; }
        [field: SerializeField]
        public InfoBoxItemEvent OnUpdateInfoBoxItems { get; private set; }
        [field: SerializeField]
        public BoolValue SpeechError { get; private set; }
        [field: SerializeField]
        public AudioSFXEvent OnSpeechRecognized { get; private set; }
        [field: SerializeField]
        public AudioSFXEvent OnAutoTuneRadio { get; private set; }
        [field: SerializeField]
        public VoidEvent OnTuneRadioAnimation { get; private set; }
        [field: SerializeField]
        public AtisSpeechEngine AtisSpeechEngine { get; private set; }
        [field: SerializeField]
        public ControllerVoiceRequestEvent OnControllerVoiceRequest { get; private set; }
        [SerializeField]
        public VoidEvent onStopAllSpeechAndReset;

        [field: SerializeField]
        public ControllerVoices.ControllerCharacter Character {get; private set;}

        [Space(10)]
        [SerializeField]
        private List<Aircraft> controlledAircraft = new List<Aircraft>();
        /// <summary>
        /// Aircraft that have announced on this frequency; handing an aircraft off removes it from
        /// here, and unregistering removes it from both sets.
        /// </summary>
        [SerializeField]
        private HashSet<Aircraft> announcedAircraft = new HashSet<Aircraft>();
        [SerializeField]
        private HashSet<Aircraft> handedOffAircraft = new HashSet<Aircraft>();
        /// <summary>
        /// Wraps the live list rather than copying it, so callers see later changes but cannot add
        /// or remove items.
        /// </summary>
        public ReadOnlyCollection<Aircraft> ControlledAircraft => new(controlledAircraft);

        [Space(10)]
        [SerializeField]
        private List<TaskRequisite> taskRequisites = new List<TaskRequisite>();
        [SerializeField]
        private List<AITaskBase> aiTasks = new List<AITaskBase>();
        /// <summary>
        /// A group's tasks join the active list only when the airport has no frequency of the
        /// group's kind; see DefineRelevantTasks.
        /// </summary>
        [SerializeField]
        private List<ProxyGroup> proxyTaskGroups = new List<ProxyGroup>();
        private List<AtcRequestBase> pendingRequests = new List<AtcRequestBase>();
        public List<AtcRequestBase> PendingRequests => pendingRequests;
        /// <summary>
        /// The request the running script is answering; CommunicationComplete clears it, first
        /// refreshing the actions of a player that owns it.
        /// </summary>
        public AtcRequestBase CurrentRequest {get; private set;}
        /// <summary>
        /// Set only for a player aircraft, so that the next completion with no current request
        /// refreshes the player's actions; CommunicationComplete clears it afterwards.
        /// </summary>
        public bool ResetActions { get; private set; } = false;
        /// <summary>
        /// Update polls this list by index, and taskSchedules holds the matching scheduler at the
        /// same index, so a task added after Initialize also needs a scheduler.
        /// </summary>
        private List<AITaskBase> allActiveTasks = new List<AITaskBase>();
        private HashSet<AITaskBase> proxyTasks = new HashSet<AITaskBase>();
        private List<TaskScheduler> taskSchedules = new List<TaskScheduler>();
        /// <summary>
        /// False while talking and during a short randomized cooldown afterwards; Update sets it
        /// back to true.
        /// </summary>
        private bool commsReady = true;
        private float commsReadyCooldownDuration = 1f;
        private float commsReadyCooldownStartTime;
        private PlayerAircraft playerAircraft;
        private FrequencyManager frequencyManager;
        /// <summary>
        /// Time the last controlled aircraft left; Update destroys the controller despawnTime
        /// seconds later if the list is still empty.
        /// </summary>
        private float despawnStartTime;
        /// <summary>
        /// Stays false until the first registration, so a controller that never had traffic is
        /// never despawned.
        /// </summary>
        private bool hasRegisteredAircraft;
        private const float despawnTime = 300;
        /// <summary>
        /// Drawn once in Initialize and true about half the time.
        /// </summary>
        public bool SpeaksTree { get; private set; } = false;
        /// <summary>
        /// Drawn once per controller, from 0 to 3.
        /// </summary>
        public int BackgroundChatterIndex { get; private set; } = 0;
        private bool pathTreeCallbackSubscribed = false;

        /// <summary>
        /// Rate limiter for one task: it lets the task run at most once per dutyCycle seconds, and
        /// the first run comes only after a full cycle from creation.
        /// </summary>
        private class TaskScheduler
        {
            public float dutyCycle;
            public float startTime;

            public TaskScheduler(float dutyCycle)
            {
                this.dutyCycle = dutyCycle;
                startTime = Time.time;
            }

            /// <summary>
            /// A true result uses up the slot: with dutyCycle 5 and startTime 0, a call at 3
            /// returns false and a call at 5.2 returns true and moves startTime to 5.2, so the next
            /// true comes at 10.2 or later even if the caller then skips the task.
            /// </summary>
            public bool CanExecute()
            {
                if (Time.time - startTime < dutyCycle) return false;
                startTime = Time.time;
                return true;
            }
        }

        /// <summary>
        /// Must run before the first Update, because Update indexes taskSchedules by task position.
        /// The given CommDetails is rebuilt into a new instance with converted spoken and title
        /// names. The voice character is requested for the airport's location, or for the
        /// position's own coordinate when there is no airport. Proxy tasks are resolved before the
        /// schedulers are built, so each active task gets exactly one scheduler in matching order.
        /// </summary>
        public void Initialize(CommDetails commDetail, Airport airport, WorldPosition worldPos, Phraseology region, FrequencyManager frequencyManager, string areaCode)
        {
            Airport = airport;
            WorldPos = worldPos;
            Region = region;
            IsCenter = commDetail.frequency.Equals(Frequency.Center);
            IsUnicom = commDetail.frequency.Equals(Frequency.UNICOM);
            this.frequencyManager = frequencyManager;

            CommDetails modifiedCommDetails = new CommDetails(commDetail.commValue);
            modifiedCommDetails.frequency = commDetail.frequency;
            // The spoken name and the display title come from the same conversion with only the
            // final flag differing; the title also gets the airport's active runways appended, or
            // nothing when there is no airport.
            modifiedCommDetails.commName = WordConverter.ConvertFrequencyName(commDetail.commName, airport, commDetail, region, false);
            string activeRunwaysString = airport == null ? "" : airport.GetActiveRunwaysString(commDetail);
            modifiedCommDetails.commNameTitle = WordConverter.ConvertFrequencyName(commDetail.commName, airport, commDetail, region, true) + activeRunwaysString;
            CommDetails = modifiedCommDetails;

            WorldCoordinate worldCoord = airport == null ? WorldPos.worldCoord : airport.WorldCoord;
            string icaoCode = airport == null ? string.Empty : airport.icaoId;
            Character = OnControllerVoiceRequest.Invoke(areaCode, worldCoord, icaoCode);

            // While the airport's path tree is still being built, player actions are refreshed
            // once it is ready; the flag lets Update unsubscribe before the object is destroyed.
            if (airport != null && airport.airportInstance != null && !airport.PathTreeReady)
            {
                airport.airportInstance.Pathing.PathCalculator.OnPathTreeReady += TryRefreshActionsByRegistration;
                pathTreeCallbackSubscribed = true;
            }
            RadioProperties.InitializeRandom();

            DefineRelevantTasks();

            // One scheduler per active task, in list order; Update depends on this index pairing.
            foreach (AITaskBase activeTask in allActiveTasks)
            {
                taskSchedules.Add(new TaskScheduler(activeTask.DutyCycle));
            }

            SpeaksTree = UnityEngine.Random.Range(0, 2) == 0; // 0 or 1
            BackgroundChatterIndex = UnityEngine.Random.Range(0, 4); // 0 to 3
        }

        /// <summary>
        /// These four lock helpers act only for the player aircraft, so AI traffic never changes
        /// the shared METAR or runway regeneration locks.
        /// </summary>
        public void TryLockMetarRegeneration(Aircraft aircraft)
        {
            if (!aircraft.IsPlayer) return;
            CommonData.LockMetarRegeneration.SetValue(true);
        }

        public void TryUnlockMetarRegeneration(Aircraft aircraft)
        {
            if (!aircraft.IsPlayer) return;
            CommonData.LockMetarRegeneration.SetValue(false);
        }

        public void TryLockRunwayRegeneration(Aircraft aircraft)
        {
            if (!aircraft.IsPlayer) return;
            CommonData.LockRunwayRegeneration.SetValue(true);
        }

        public void TryUnlockRunwayRegeneration(Aircraft aircraft)
        {
            if (!aircraft.IsPlayer) return;
            CommonData.LockRunwayRegeneration.SetValue(false);
        }

        /// <summary>
        /// Returns null, not an empty list, while the airport's path tree is not ready, so callers
        /// can tell "not yet" apart from "no actions"; tasks that return null are skipped.
        /// </summary>
        public List<PlayerAction> ReturnPlayerRequestFromTasks(Aircraft aircraft)
        {
            if (Airport != null && !Airport.PathTreeReady) return null;
            List<PlayerAction> returnItems = new List<PlayerAction>();
            foreach (AITaskBase task in allActiveTasks)
            {
                var actions = task.ReturnRequestActions(aircraft, this, CommonData);
                if (actions != null) returnItems.AddRange(actions);
            }
            return returnItems;
        }

        public bool IsControllingAircraft => controlledAircraft.Count > 0;
        public bool IsPlayerRegistered => playerAircraft != null;
        /// <summary>
        /// True only when the post-transmission cooldown has passed, speech input is in its default
        /// state or has just submitted a request, and push-to-talk is not held.
        /// </summary>
        public bool RadioCommsReady
        {
            get
            {
                if (!commsReady) return false;
                if (CommonData.SpeechState.State != default(SpeechInputState) && CommonData.SpeechState.State != SpeechInputState.RequestSubmitted) return false;
                return !CommonData.PushToTalkDown.Value;
            }
        }
        /// <summary>
        /// Gathers actions from every active task without the path-tree check and returns the first
        /// whose runtime type is T or derives from it, or null if none is.
        /// </summary>
        public PlayerAction TryReturnAction<T>(Aircraft aircraft) where T : PlayerAction
        {
            List<PlayerAction> allActions = new List<PlayerAction>();
            foreach (AITaskBase task in allActiveTasks)
            {
                var actions = task.ReturnRequestActions(aircraft, this, CommonData);
                if (actions != null) allActions.AddRange(actions);
            }
            return allActions.Find(action => action is T);
        }
        /// <summary>
        /// Returns the first action flagged to auto-respond to an announcement, in task order, or
        /// null.
        /// </summary>
        public PlayerAction TryReturnAnnounceAction(Aircraft aircraft)
        {
            List<PlayerAction> allActions = new List<PlayerAction>();
            foreach (AITaskBase task in allActiveTasks)
            {
                var actions = task.ReturnRequestActions(aircraft, this, CommonData);
                if (actions != null) allActions.AddRange(actions);
            }

            foreach (var action in allActions)
            {
                if (action.autoRespondAnnounceAction)
                {
                    return action;
                }
            }

            return null;
        }
        /// <summary>
        /// Compares the ICAO id of this controller's airport with that of the aircraft's closest
        /// airport; always false for a controller without an airport.
        /// </summary>
        public bool ReturnIsAircraftAtThisAirport(Aircraft aircraft)
        {
            if (Airport == null) return false;
            string icaoId_ATC = Airport.icaoId;
            string icaoId_AC = aircraft.ReturnClosestAirport().icaoId;
            return icaoId_AC.Equals(icaoId_ATC);
        }

        /// <summary>
        /// Ignores an aircraft already in the list. Otherwise it resets the aircraft's last
        /// announced frequency to None. While a player is registered here, from this call or an
        /// earlier one, it also regenerates ATIS for the airport, provided an ATIS engine is
        /// assigned.
        /// </summary>
        public void RegisterAircraft(Aircraft aircraft)
        {
            if (controlledAircraft.Contains(aircraft)) return;
            aircraft.AircraftStateFlags.lastAnnouncedFrequency = Frequency.None;
            hasRegisteredAircraft = true;
            controlledAircraft.Add(aircraft);
            if (aircraft is PlayerAircraft playerAircraft) this.playerAircraft = playerAircraft;

            if (IsPlayerRegistered)
            {
                if (!AtisSpeechEngine || Airport == null) return;
                var loc = Airport.WorldCoord;
                AtisSpeechEngine.GenerateAtis(Airport.icaoId, loc, CommonData, true);
            }
        }

        /// <summary>
        /// Removes the aircraft from all three tracking collections and from pending requests,
        /// walking backwards so each removal leaves the unchecked indices in place. An emptied list
        /// starts the despawn timer. For the player it also clears the stored player, stops speech,
        /// clears the transcription and stops ATIS.
        /// </summary>
        public void UnregisterAircraft(Aircraft aircraft)
        {
            if (!controlledAircraft.Contains(aircraft)) return;
            controlledAircraft.Remove(aircraft);
            if (handedOffAircraft.Contains(aircraft)) handedOffAircraft.Remove(aircraft);
            if (announcedAircraft.Contains(aircraft)) announcedAircraft.Remove(aircraft);
            if (controlledAircraft.Count == 0) despawnStartTime = Time.time;

            int maxRequestsToCheck = pendingRequests.Count;
            for (int i = maxRequestsToCheck - 1; i >= 0; i--)
            {
                if (pendingRequests[i].Aircraft == aircraft)
                {
                    pendingRequests.RemoveAt(i);
                }
            }

            if (aircraft is PlayerAircraft)
            {
                playerAircraft = null;
            }

            if (aircraft is not PlayerAircraft) return;
            onStopAllSpeechAndReset.Invoke();
            CommonData.SpeechTranscription.ClearTranscription();
            if (!AtisSpeechEngine) return;
            AtisSpeechEngine.StopAtis();
        }

        /// <summary>
        /// Announced and handed-off are separate marks: a handoff removes the announcement, and
        /// ReturnAircraftCanBeHandled requires announced, not handed off, and every requisite met.
        /// </summary>
        public void AnnounceAircraft(Aircraft aircraft)
        {
            announcedAircraft.Add(aircraft);
        }
        public void HandoffAircraft(Aircraft aircraft)
        {
            handedOffAircraft.Add(aircraft);
            if (!announcedAircraft.Contains(aircraft)) return;
            announcedAircraft.Remove(aircraft);
        }
        public bool ReturnAircraftAnnounced(Aircraft aircraft) => announcedAircraft.Contains(aircraft);
        public bool ReturnAircraftHandedOff(Aircraft aircraft) => handedOffAircraft.Contains(aircraft);
        public bool ReturnAircraftRegistered(Aircraft aircraft) => controlledAircraft.Contains(aircraft);
        public bool ReturnAircraftCanBeHandled(Aircraft aircraft) => ReturnAircraftAnnounced(aircraft) && !ReturnAircraftHandedOff(aircraft) && ReturnRequisitesSuccess(aircraft);
        public bool ReturnAircraftAnnouncedAndNotHandedOff(Aircraft aircraft) => ReturnAircraftAnnounced(aircraft) && !ReturnAircraftHandedOff(aircraft);

        /// <summary>
        /// Duplicates are not filtered; HandleRequest removes only the first matching entry.
        /// </summary>
        public void AddRequest(AtcRequestBase request)
        {
            pendingRequests.Add(request);
        }
        
        /// <summary>
        /// Only a request that is still pending becomes CurrentRequest; an unknown or already
        /// handled request leaves CurrentRequest unchanged.
        /// </summary>
        public void HandleRequest(AtcRequestBase request)
        {
            if (!pendingRequests.Contains(request)) return;
            CurrentRequest = request;
            pendingRequests.Remove(request);
        }

        public void AllowResetActions(Aircraft aircraft)
        {
            if (!aircraft.IsPlayer) return;
            ResetActions = true;
        }

        /// <summary>
        /// Unlike HandleRequest, this sets the request directly without checking or changing the
        /// pending list.
        /// </summary>
        public void SetCurrentRequest(AtcRequestBase request)
        {
            CurrentRequest = request;
        }

        /// <summary>
        /// Both submit methods start the new script unconditionally, even while another is running,
        /// and mark the controller busy so Update starts no task until CommunicationComplete.
        /// </summary>
        public void SubmitTrafficCommunication(Aircraft aircraft, ScriptGenerator scriptGen)
        {
            State = AIState.Communicating;
            commsReady = false;
            CommunicationType commType = ReturnCommunicationTypeFromScript(aircraft);
            Script script = scriptGen.GenerateScript();
            StateMachine.Initialize(script, aircraft, commType);
        }

        public void SubmitGenericCommunication(Aircraft aircraft, ScriptGenerator scriptGen)
        {
            State = AIState.Communicating;
            commsReady = false;
            CommunicationType commType = ReturnCommunicationTypeFromScript(aircraft);
            Script script = scriptGen.GenerateScript();
            StateMachine.Initialize(script, aircraft, commType);
        }

        /// <summary>
        /// When idle, the new script starts normally. While a script is running, only the new
        /// script's first communication is passed to the running communicator as its next step, so
        /// the generated script must contain at least one communication.
        /// </summary>
        public void SubmitPlayerActionCommunication(Aircraft aircraft, ScriptGenerator scriptGen, PlayerAction playerAction)
        {
            Script script = scriptGen.GenerateScript();
            // atc is not speaking
            if (State == AIState.Evaluating)
            {
                State = AIState.Communicating;
                commsReady = false;
                CommunicationType commType = ReturnCommunicationTypeFromScript(aircraft);
                StateMachine.Initialize(script, aircraft, commType);
            }
            // atc is speaking
            else
            {
                Communication nextComm = script.communications.First();
                StateMachine.SubmitPlayerAction(aircraft, nextComm, playerAction);
            }

        }



        /// <summary>
        /// Called by the communicator when a script ends or is abandoned. With a player registered,
        /// response actions are cleared and CurrentRequest is kept long enough to refresh the
        /// owning player's actions; without one, CurrentRequest is dropped and only the reset path
        /// runs. OnScriptComplete fires only when pushScriptComplete is true, and the communicator
        /// passes false when the aircraft disappeared mid-script.
        /// </summary>
        public void CommunicationComplete(Script script, bool pushScriptComplete)
        {
            State = AIState.Evaluating;
            if (IsPlayerRegistered)
            {
                CommonData.ActionStack.ClearResponseActions();
            }
            else
            {
                CurrentRequest = null;
            }

            if (CurrentRequest == null)
            {
                // ResetActions is set only by player aircraft, but the player may have unregistered
                // since then.
                if (ResetActions)
                {
                    if (playerAircraft != null) playerAircraft.RefreshRequestActions(this);
                    ResetActions = false;
                }

                if (pushScriptComplete)
                {
                    script.OnScriptComplete?.Invoke();
                }

                return;
            }

            if (CurrentRequest.Aircraft is PlayerAircraft player)
            {
                player.RefreshRequestActions(this);
            }
            CurrentRequest = null;
            if (pushScriptComplete)
            {
                script.OnScriptComplete?.Invoke();
            }
        }

        public void ResetSpeechHandler()
        {
            onStopAllSpeechAndReset.Invoke();
        }

        /// <summary>
        /// Base tasks always apply. Proxy groups are considered only for a controller with an
        /// airport that is not a centre. For example, a Ground group at an airport without a ground
        /// frequency puts its tasks in the active list and marks them as proxies, so Update passes
        /// isProxy true to their OnEvaluate. Frequencies outside the listed cases never add their
        /// group.
        /// </summary>
        private void DefineRelevantTasks()
        {
            allActiveTasks.AddRange(aiTasks);
            if (Airport == null) return;
            if (IsCenter) return;
            foreach (ProxyGroup group in proxyTaskGroups)
            {
                Frequency frequency = group.frequency;
                bool missingFrequency = false;

                switch (frequency)
                {
                    case Frequency.Clearance:
                        missingFrequency = !Airport.hasClearanceFrequency;
                        break;
                    case Frequency.Ground:
                        missingFrequency = !Airport.hasGroundFrequency;
                        break;
                    case Frequency.Tower:
                        missingFrequency = !Airport.hasTowerFrequency;
                        break;
                    case Frequency.Departure:
                        missingFrequency = !Airport.hasDepartureFrequency;
                        break;
                    case Frequency.Approach:
                        missingFrequency = !Airport.hasApproachFrequency;
                        break;
                    case Frequency.ApproachDeparture:
                        missingFrequency = !Airport.hasApproachDepartureFrequency;
                        break;
                    default:
                        break;
                }

                if (missingFrequency)
                {
                    foreach (AITaskBase task in group.proxyTasks)
                    {
                        allActiveTasks.Add(task);
                        proxyTasks.Add(task);
                    }
                }

            }
        }
        
        /// <summary>
        /// True when there are no requisites; otherwise it stops at the first requisite that fails.
        /// </summary>
        public bool ReturnRequisitesSuccess(Aircraft aircraft)
        {
            if (taskRequisites.Count == 0) return true;
            foreach(TaskRequisite requisite in taskRequisites)
            {
                if (!requisite.ReturnRequisiteSuccess(aircraft)) return false;
            }
            return true;
        }

        /// <summary>
        /// Serves as the path-tree-ready callback; does nothing when no player is registered.
        /// </summary>
        public void TryRefreshActionsByRegistration()
        {
            if (!IsPlayerRegistered) return;
            playerAircraft.RefreshRequestActions(this);
        }

        /// <summary>
        /// Refreshes only when the given aircraft is a player and a player is registered here; the
        /// stored player is refreshed, not the argument.
        /// </summary>
        public void TryRefreshActions(Aircraft aircraft)
        {
            if (aircraft == null) return;
            if (playerAircraft == null) return;
            if (aircraft is not PlayerAircraft) return;
            playerAircraft.RefreshRequestActions(this);
        }

        /// <summary>
        /// AI aircraft tune themselves at once, whatever the auto-tune setting; the player is
        /// retuned through a coroutine, and only when auto-tune is on and a frequency string is
        /// given.
        /// </summary>
        public void TryAutoTuneRadio(Aircraft aircraft, string comm)
        {
            // ai controlled aircraft tune radio
            if (aircraft is not PlayerAircraft)
            {
                aircraft.AILogicController.TryTuneFrequency(comm);
                return;
            }

            if (!CommonData.AutoTuneRadio.Value) return;
            if (string.IsNullOrEmpty(comm)) return;

            var player = aircraft as PlayerAircraft;
            StartCoroutine(TryAutoTuneRadioAsync(player, comm));
        }
        /// <summary>
        /// Starts the tune animation, and without a simulator connection waits 1.5 seconds before
        /// changing the local radio; with a connection it sends the trimmed frequency straight to
        /// the simulator. The player is flagged before the tune event fires.
        /// </summary>
        System.Collections.IEnumerator TryAutoTuneRadioAsync(PlayerAircraft playerAircraft, string comm)
        {
            OnTuneRadioAnimation.Invoke();
            if (!SimConnectServerCommunicator.main.IsConnected)
            {
                // wait for animation to complete before auto changing the frequency
                yield return new WaitForSeconds(1.5f);
            }
            comm = StringUtilities.TrimFrequency(comm);
                
            // register the controller AI to announce on frequency change
            playerAircraft.SetAnnounceOnFrequencyChange(true);
            OnAutoTuneRadio.Invoke();
            if (SimConnectServerCommunicator.main.IsConnected)
            {
                SimConnectServerCommunicator.main.SetCommFrequency(comm);
            }
            else
            {
                CommonData.OnTryTuneRadio.Invoke(comm);
            }

        }

        /// <summary>
        /// Each frame it handles the comms cooldown, despawns after a long empty period, holds off
        /// while the player is talking or awaiting transcription, then polls tasks in order and
        /// starts at most one script.
        /// </summary>
        private void Update()
        {
            // While talking, the cooldown start keeps moving, so the cooldown counts from the end
            // of the transmission. Example: a script ends at t=10 with a duration of 1.4,
            // commsReady turns true on the first frame after 11.4, and a new duration between 1
            // and 2 seconds is drawn for the next time.
            if (State == AIState.Communicating)
            {
                commsReady = false;
                commsReadyCooldownStartTime = Time.time;
            }
            else if (Time.time - commsReadyCooldownStartTime > commsReadyCooldownDuration) // randomize response speed, wait a tick before another transmission
            {
                commsReady = true;
                commsReadyCooldownDuration = UnityEngine.Random.Range(1f, 2f);
            }

            // Despawning needs an aircraft to have registered at some point, an empty list now,
            // and more than 300 seconds since the last one left; the path-tree handler is removed
            // and the controller unregistered from the frequency manager before the object is
            // destroyed.
            if (hasRegisteredAircraft) // should have aircraft
            {
                if (IsControllingAircraft == false) // currently not controlling any aircraft
                {
                    if (Time.time - despawnStartTime > despawnTime) // elapsed time has passed despawn time
                    {
                        if (pathTreeCallbackSubscribed)
                        {
                            Airport.airportInstance.Pathing.PathCalculator.OnPathTreeReady -= TryRefreshActionsByRegistration;
                            pathTreeCallbackSubscribed = false;
                        }
                        frequencyManager.UnregisterController(this);
                        Destroy(gameObject);
                        return;
                    }
                }
            }


            // Held push-to-talk or a pending transcription pauses task polling only while a player
            // is registered here.
            if (IsPlayerRegistered)
            {
                if (CommonData.PushToTalkDown.Value)
                {
                    return;
                }

                if (CommonData.SpeechState.State.Equals(SpeechInputState.AwaitingTranscription))
                {
                    return;
                }
            }
            
            if (State == AIState.Communicating) return;
            if (!commsReady) return;

            // Tasks are tried in list order, so an earlier task wins when several could speak. A
            // scheduler slot is used up even if CanRun then refuses. The loop returns after the
            // first task that produces a script, or when its generator yields null, leaving later
            // tasks for a later frame.
            for(int i = 0; i < allActiveTasks.Count; i++)
            {
                if (taskSchedules[i].CanExecute())
                {
                    AITaskBase activeTask = allActiveTasks[i];
                    if (!activeTask.CanRun(this)) continue;
                    bool isProxy = proxyTasks.Contains(activeTask);
                    (bool hasExecutedScript, ScriptGenerator scriptGen, Aircraft aircraft) = activeTask.OnEvaluate(this, isProxy);
                    if (hasExecutedScript)
                    {
                        EventLogger.Log($"RUNNING SCRIPT: {scriptGen.GetType()}", aircraft is PlayerAircraft);
                        Script script = scriptGen.GenerateScript();
                        if (script == null) return;
                        CommunicationType commType = ReturnCommunicationTypeFromScript(aircraft);
                        commsReady = false;
                        State = AIState.Communicating;
                        StateMachine.Initialize(script, aircraft, commType);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A null aircraft means a broadcast; any non-player aircraft counts as traffic.
        /// </summary>
        private CommunicationType ReturnCommunicationTypeFromScript(Aircraft aircraft)
        {
            if (aircraft == null) return CommunicationType.AtcBroadcast;
            if (aircraft is not PlayerAircraft) return CommunicationType.Traffic;
            return CommunicationType.Player;
        }
    }
}
