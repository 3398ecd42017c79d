/*
 * Resolves which ControllerAI an aircraft reaches when it tunes a comm value, or which center
 * covers a coordinate, answering requests raised through event assets it subscribes to while
 * enabled. Controllers are instanced from a prefab chosen by Frequency kind and cached in
 * liveControllers under a name built from a format string, so repeated requests reuse one
 * instance. Comm lookups try, in order, a live controller with that comm value, a center or
 * airport controller at the closest airport, then one at the destination airport. Center lookups
 * also keep each aircraft's last two center controllers in its AircraftStateFlags.
 */
using AICommunicationSystem;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FrequencyManagement
{
    public class FrequencyManager : MonoBehaviour
    {
        /// <summary>
        /// Inspector mapping from a Frequency kind to the prefab instanced for it;
        /// ReturnControllerPrefabByFrequency uses the first entry with a matching kind.
        /// </summary>
        [Serializable]
        public struct ControllerFrequency
        {
            public Frequency frequency;
            public ControllerAI controllerAI;

            public ControllerFrequency(Frequency frequency, ControllerAI controllerAI)
            {
                this.frequency = frequency;
                this.controllerAI = controllerAI;
            }
        }

        [SerializeField] private CommonData commonData;
        [SerializeField] private ReturnControllerByCommEvent onFrequencyRequestByComm;
        [SerializeField] private ReturnCenterByCoordEvent onReturnCenterByCoord;
        [SerializeField] private VoidEvent onRestoreAllDefaults;
        [Space]
        [SerializeField] private List<ControllerFrequency> controllerAIs = new List<ControllerFrequency>();

        /// <summary>
        /// Keyed by the same string used as the instance's GameObject name, which lets the center
        /// lookups compare a controller's name with a freshly built search name. Cleared by
        /// OnRestoreAllDefaults and trimmed by UnregisterController.
        /// </summary>
        private Dictionary<string, ControllerAI> liveControllers = new Dictionary<string, ControllerAI>();

        /// <summary>
        /// Center names use the call sign and frequency text; airport names use the upper-cased
        /// ICAO id, the Frequency kind and the comm value, so one airport holds one controller per
        /// kind and comm value.
        /// </summary>
        private const string centerControllerNameFormat = "ControllerAI_Center_{0}_{1}";
        private const string airportControllerNameFormat = "ControllerAI_{0}_{1}_{2}";

        /// <summary>
        /// Returns null when the aircraft has no closest airport, or when neither the center lookup
        /// nor either airport yields a controller.
        /// </summary>
        public ControllerAI ReturnControllerByComm(Aircraft aircraft, string commValue)
        {
            // Trimmed once here, so the live-controller match, the airport lookups and the numeric
            // parse below all see the same text.
            commValue = StringUtilities.TrimFrequency(commValue);

            // first try to find any controllers that are already registered with the aircraft
            if (aircraft.IsPlayer && liveControllers.Count > 0)
            {
                ControllerAI foundControllerAI = TryFindControllerByComm(aircraft, commValue);
                if (foundControllerAI != null) return foundControllerAI;
            }

            // second try to find or instance a new controller based off of the Comm value
            Airport airport; // get the closest airport for instancing into that airport area
            WorldPosition worldPos;
            CommDetails commDetails;

            airport = aircraft.ReturnClosestAirport();
            if (airport == null) return null;
            Frequency frequency = airport.ReturnFrequencyByComm(commValue);
            // Center is tried when the closest airport does not know the value or maps it to
            // Center; when no center is found at the aircraft's position, control falls through to
            // the airport comm details.
            if (frequency == Frequency.None || frequency == Frequency.Center)
            {
                // The comm value must parse as a number in invariant format; double.Parse throws a
                // FormatException otherwise.
                FrequencyCenter center = AirspaceData.GetFrequencyCenter(aircraft.WorldPosition.worldCoord, double.Parse(commValue, CultureInfo.InvariantCulture));
                if (!center.IsEmpty)
                {
                    string searchName = string.Format(centerControllerNameFormat, center.CallSign, center.Frequency.ToString());
                    AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;

                    // When both history slots are set and either holds a controller with this
                    // name, the most recent center controller is returned and the history is left
                    // as it is.
                    if (aircraftStateFlags.previousCenterController != null && aircraftStateFlags.priorPreviousCenterController != null)
                    {
                        if (searchName == aircraftStateFlags.priorPreviousCenterController.name || searchName == aircraftStateFlags.previousCenterController.name)
                        {
                            return aircraftStateFlags.previousCenterController;
                        }
                    }
                    ControllerAI foundCenterController;
                    // Reuses the cached instance when one exists, so CreateCenterControllerAI is
                    // only reached for new names.
                    if (liveControllers.ContainsKey(searchName))
                    {
                        foundCenterController = liveControllers[searchName];
                    }
                    else
                    {
                        foundCenterController = CreateCenterControllerAI(center);
                    }
                    
                    // Shifts the history: if previous was B and prior was A, resolving C leaves
                    // previous C and prior B. The stored value is null when no Center prefab is
                    // configured.
                    aircraftStateFlags.priorPreviousCenterController = aircraftStateFlags.previousCenterController;
                    aircraftStateFlags.previousCenterController = foundCenterController;

                    return foundCenterController;
                }
            }

            // Airport controllers are positioned at the airport's coordinates.
            worldPos = new WorldPosition(airport.WorldCoord, commonData.PlayerData);
            commDetails = airport.ReturnCommDetailsByComm(commValue);
            // None and Center are excluded because center controllers are created only through
            // CreateCenterControllerAI from a FrequencyCenter.
            if (commDetails != null && commDetails.frequency != Frequency.None &&
                commDetails.frequency != Frequency.Center)
            {
                return CreateAirportControllerAI(commDetails, airport, worldPos);
            }

            // fall back to destination airport if contact isn't made by now

            airport = commonData.AirportData.ReturnAirportByIcao(aircraft.FlightPlan.planDestinationIcao);
            if (airport == null) return null;
            worldPos = new WorldPosition(airport.WorldCoord, commonData.PlayerData);
            commDetails = airport.ReturnCommDetailsByComm(commValue);
            if (commDetails != null && commDetails.frequency != Frequency.None &&
                commDetails.frequency != Frequency.Center)
            {
                return CreateAirportControllerAI(commDetails, airport, worldPos);
            }

            return null;
        }

        /// <summary>
        /// Scans all entries and removes the key of the last one holding this instance; removal
        /// happens after the loop so the dictionary is not changed while being enumerated. Unknown
        /// controllers are ignored, and the instance itself is not destroyed here.
        /// </summary>
        public void UnregisterController(ControllerAI controller)
        {
            string registeredName = string.Empty;

            foreach (string key in liveControllers.Keys)
            {
                if (controller == liveControllers[key]) registeredName = key;
            }

            if (string.IsNullOrEmpty(registeredName)) return;

            liveControllers.Remove(registeredName);
        }

        /// <summary>
        /// Answers center requests by coordinate: finds the center covering sampleCoord and returns
        /// its controller, creating and caching it if needed, or null when no center covers the
        /// point. It updates the aircraft's two-slot center history the same way as the comm path.
        /// </summary>
        private ControllerAI ReturnCenterControllerByCoord(Aircraft aircraft, WorldCoordinate sampleCoord)
        {
            FrequencyCenter center = AirspaceData.GetFrequencyCenter(sampleCoord, 0d);
            if (center.IsEmpty) return null;
            string searchName = string.Format(centerControllerNameFormat, center.CallSign, center.Frequency.ToString());

            AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
            if (aircraftStateFlags.previousCenterController != null && aircraftStateFlags.priorPreviousCenterController != null)
            {
                // Besides the name checks, the most recent controller is also kept when its comm
                // value equals this center's frequency text.
                if (searchName == aircraftStateFlags.priorPreviousCenterController.name || searchName == aircraftStateFlags.previousCenterController.name || aircraftStateFlags.previousCenterController.CommDetails.commValue == center.Frequency.ToString())
                {
                    return aircraftStateFlags.previousCenterController;
                }
            }
            ControllerAI foundCenterController;
            if (liveControllers.ContainsKey(searchName))
            {
                foundCenterController = liveControllers[searchName];
            }
            else
            {
                foundCenterController = CreateCenterControllerAI(center);
            }

            aircraftStateFlags.priorPreviousCenterController = aircraftStateFlags.previousCenterController;
            aircraftStateFlags.previousCenterController = foundCenterController;

            return foundCenterController;
        }

        /// <summary>
        /// Needs a Center prefab in controllerAIs, otherwise it logs an error and returns null. The
        /// controller gets a CommDetails built from the center: comm value from the frequency text,
        /// name from the call sign, kind Center, and no airport.
        /// </summary>
        private ControllerAI CreateCenterControllerAI(FrequencyCenter center)
        {
            ControllerAI foundControllerAI = ReturnControllerPrefabByFrequency(Frequency.Center);
            if (foundControllerAI == null)
            {
                EventLogger.LogError("Trying to find Controller AI for frequency Center but it is not defined!");
                return null;
            }

            string instanceName = string.Format(centerControllerNameFormat, center.CallSign, center.Frequency.ToString());
            // An existing instance with this name is returned instead of creating another, which
            // would also make the Add below throw for a duplicate key.
            if (liveControllers.ContainsKey(instanceName)) return liveControllers[instanceName];

            CommDetails commDetails = new CommDetails(center.Frequency.ToString());
            commDetails.commName = center.CallSign;
            commDetails.frequency = Frequency.Center;

            WorldPosition worldPosition = new WorldPosition(center.Coords, commonData.PlayerData);
            // A RemoteName starting with 'K' or 'P' selects FAA phraseology; anything else
            // gets ICAO.
            Phraseology phraseology = center.RemoteName.StartsWith('K') || center.RemoteName.StartsWith('P') ? Phraseology.FAA : Phraseology.ICAO;

            // The copy is renamed before it is registered so its GameObject name matches its
            // dictionary key.
            ControllerAI centerControllerAI = Instantiate(foundControllerAI);
            centerControllerAI.gameObject.name = instanceName;
            centerControllerAI.Initialize(commDetails, null, worldPosition, phraseology, this, center.RemoteName);
            liveControllers.Add(instanceName, centerControllerAI);

            return centerControllerAI;
        }

        /// <summary>
        /// Creates or reuses an airport controller for commDetails, returning null for
        /// Frequency.None or when no prefab is mapped to that kind. The airport's region is passed
        /// as the phraseology and its areaCode as the final argument.
        /// </summary>
        private ControllerAI CreateAirportControllerAI(CommDetails commDetails, Airport airport, WorldPosition worldPos)
        {
            if (commDetails.frequency == Frequency.None) return null;
            ControllerAI foundControllerAI = ReturnControllerPrefabByFrequency(commDetails.frequency);
            if (foundControllerAI == null)
            {
                EventLogger.LogError(string.Format("Trying to find Controller AI for frequency {0} but it is not defined!", commDetails.frequency));
                return null;
            }

            string instanceName = string.Format(airportControllerNameFormat, airport.icaoId.ToUpper(), commDetails.frequency, commDetails.commValue);
            if (liveControllers.ContainsKey(instanceName)) return liveControllers[instanceName];

            ControllerAI airportControllerAI = Instantiate(foundControllerAI);
            airportControllerAI.gameObject.name = instanceName;
            airportControllerAI.Initialize(commDetails, airport, worldPos, airport.region, this, airport.areaCode);
            liveControllers.Add(instanceName, airportControllerAI);

            return airportControllerAI;
        }

        /// <summary>
        /// Collects live controllers whose comm value exactly matches; a single match is returned
        /// directly, and with several the nearest to the aircraft in miles wins.
        /// </summary>
        private ControllerAI TryFindControllerByComm(Aircraft aircraft, string commValue)
        {
            List<ControllerAI> possibilities = new List<ControllerAI>();
            foreach (ControllerAI controller in liveControllers.Values)
            {
                if (controller.CommDetails.commValue != commValue) continue;
                possibilities.Add(controller);
            }
            if (possibilities.Count == 0) return null;
            if (possibilities.Count == 1) return possibilities[0];

            // pick the closest ControllerAI
            float currentMinDistance = float.MaxValue;
            ControllerAI foundAI = null;
            foreach (ControllerAI ai in possibilities)
            {
                float distance = TransformUtilities.WorldCoordDistanceMilesFloat(ai.WorldPos.worldCoord, aircraft.WorldPosition.worldCoord);
                // Ties keep the later candidate because only strictly greater distances are
                // skipped: distances 5, 3, 3 select the third.
                if (distance > currentMinDistance) continue;
                currentMinDistance = distance;
                foundAI = ai;
            }
            return foundAI;
        }

        /// <summary>
        /// Linear search; returns null when no entry has this kind.
        /// </summary>
        private ControllerAI ReturnControllerPrefabByFrequency(Frequency frequency)
        {
            foreach (ControllerFrequency controllerFreq in controllerAIs)
            {
                if (controllerFreq.frequency == frequency) return controllerFreq.controllerAI;
            }
            return null;
        }

        /// <summary>
        /// Only forgets the cached instances; existing ControllerAI objects stay alive, and later
        /// requests instance new ones under the same names.
        /// </summary>
        private void OnRestoreAllDefaults()
        {
            liveControllers.Clear();
        }

        /// <summary>
        /// Each subscription is undone in OnDisable, so a disabled manager answers no requests.
        /// These events return a value, and with several subscribers a C# multicast delegate
        /// returns only the last handler's result.
        /// </summary>
        private void OnEnable()
        {
            onFrequencyRequestByComm.OnEvent += ReturnControllerByComm;
            onReturnCenterByCoord.OnEvent += ReturnCenterControllerByCoord;
            onRestoreAllDefaults.OnEvent += OnRestoreAllDefaults;
        }

        private void OnDisable()
        {
            onFrequencyRequestByComm.OnEvent -= ReturnControllerByComm;
            onReturnCenterByCoord.OnEvent -= ReturnCenterControllerByCoord;
            onRestoreAllDefaults.OnEvent -= OnRestoreAllDefaults;
        }
    }
}
