/*
 * Taxi map overlay. It creates labels for taxi connections, gates and the airport, plus a player
 * icon and traffic hover targets. Each LateUpdate it projects their world positions through a
 * camera, which arrives via an event, into the viewport rect. Opening the map rebuilds the labels
 * only when the closest airport changes. Every two seconds Update enables the map button only
 * while on the ground and closes the map once airborne. The normalized zoom drives label group
 * opacity through curves.
 */
using System.Collections.Generic;
using System.Text;
using static Pathing.AirportVisualizer;
using TMPro;
using UnityEngine;

namespace UI.TaxiMap
{
    public class TaxiMapPanel : MonoBehaviour, IModalPanel
    {
        #region CLASS_DEFINITIONS

        /// <summary>
        /// Pairs a tracked aircraft with its clicker instance, so unregistering can find and
        /// destroy the right one.
        /// </summary>
        private struct TrafficClicker {
            public Aircraft aircraft;
            public TaxiMapTrafficClicker clicker;
        }

        #endregion

        #region  HIDDEN_REFERENCE
        /// <summary>
        /// Button that opens the map. Update dims it to 0.2 and blocks input while the player is
        /// airborne.
        /// </summary>
        [SerializeField] private CanvasGroup mapButtonCg;

        #endregion
        
        #region REFERENCE

        [Header("Main References")]
        [SerializeField] private GameObject content;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private CommonData commonData;

        [Header("Taxi Icaos")]
        [SerializeField] private Transform taxiMapIcaoHolder;
        [SerializeField] private TaxiMapIcao taxiMapIcaoPrefab;
        /// <summary>
        /// Opacity is set from icaoFadeCurve. When it is zero, LateUpdate also skips repositioning
        /// these labels.
        /// </summary>
        [SerializeField] private CanvasGroup taxiMapIcaoCg;

        [Header("Airport Text")]
        [SerializeField] private Transform taxiMapAirportIcaoHolder;
        [SerializeField] private TaxiMapIcao taxiMapAirportIcaoPrefab;
        [SerializeField] private CanvasGroup taxiMapAirportCg;

        [Header("Gates")] 
        [SerializeField] private Transform taxiMapGateNumberHolder;
        [SerializeField] private TaxiMapIcao taxiMapGateNumberPrefab;
        [SerializeField] private CanvasGroup taxiMapGateNumberCg;

        [Header("Viewport Communication")]
        [SerializeField] private RectTransform viewportRect;
        /// <summary>
        /// Shared flag mirrored by SetActive and SetInactive.
        /// </summary>
        [SerializeField] private BoolValue isTaxiMapActive;
        [SerializeField] private TaxiMapRegistrationEvent onRegisterTaxiMap;
        [SerializeField] private RenderTexture renderTexture;
        /// <summary>
        /// Input to all three fade curves in LateUpdate.
        /// </summary>
        [SerializeField] private FloatValue taxiMapZoomValueNormalized;

        [Header("Events")]
        [SerializeField] private VoidEvent onOpenTaxiMap;
        [SerializeField] private VoidEvent onCenterMap;
        [SerializeField] private VoidEvent onUncenterMap;
        [SerializeField] private CanvasGroup centerMapCg;
		
        [Header("Player Aircraft")]
        [SerializeField] private RectTransform playerAircraftRect;
        [SerializeField] private GameObject playerAircraftNonGa;
        [SerializeField] private GameObject playerAircraftGa;

        [Header("Traffic Clickers")]
        [SerializeField] private TaxiMapTrafficClicker trafficClickerPrefab;
        [SerializeField] private Transform trafficClickerHolder;
        [SerializeField] private AircraftEvent onRegisterTaxiMapAircraft;
        [SerializeField] private AircraftEvent onUnregisterTaxiMapAircraft;

        [Header("Taxi Info Panel")]
        [SerializeField] private GameObject trafficInfoPanel;
        [SerializeField] private TextMeshProUGUI trafficInfoHeader;
        [SerializeField] private TextMeshProUGUI trafficInfoText;

        [Header("Animation Curves")]
        [SerializeField] private AnimationCurve icaoFadeCurve;
        [SerializeField] private AnimationCurve airportIcaoFadeCurve;
        [SerializeField] private AnimationCurve gateFadeCurve;

        #endregion

        #region DATA

        /// <summary>
        /// Used as a Lerp rate. At 60 frames per second, 0.0167 × 5 ≈ 0.083, so each frame alpha
        /// covers about 8% of the remaining gap to 1.
        /// </summary>
        private const float fadeInSpeed = 5.0f;
        private const float fadeOutSpeed = 15.0f;

        /// <summary>
        /// Current panel opacity. SetInactive resets it to 0, so every opening fades in from zero.
        /// </summary>
        private float alpha = 0;

        /// <summary>
        /// Live label instances for the airport being shown. BuildAirport destroys and clears both
        /// lists before refilling them.
        /// </summary>
        private List<ITaxiMapSprite> taxiMapIcaos = new();
        private List<ITaxiMapSprite> taxiMapGates = new();

        /// <summary>
        /// Set by RegisterTaxiMap. Until then taxiMapCamera is unset, so LateUpdate does nothing.
        /// </summary>
        private bool isInitialized = false;
        private bool isActive;
        private List<TrafficClicker> trafficClickers = new();

        /// <summary>
        /// Unscaled time of the last ground check. Using unscaled time keeps the two-second cadence
        /// independent of Time.timeScale.
        /// </summary>
        private float checkGroundTimer;
        /// <summary>
        /// Airport the labels were built for. Comparing against it avoids rebuilding when the
        /// closest airport is unchanged.
        /// </summary>
        private Airport showingAirport;
        private Camera taxiMapCamera;
        private TaxiMapIcao taxiMapAirportIcao;

        #endregion

        #region ACCESS

        /// <summary>
        /// Flips the flag first, then applies the matching show or hide routine.
        /// </summary>
        public void TogglePanelState()
        {
            isActive = !isActive;

            if (isActive)
                SetActive();

            else
                SetInactive();
        }

        /// <summary>
        /// Full opacity on the center button marks the map as centered. The event asks listeners to
        /// recenter.
        /// </summary>
        public void CenterMapButton()
        {
            centerMapCg.alpha = 1;
            onCenterMap.Invoke();
        }

        /// <summary>
        /// Runs on the uncenter event and dims the button to half opacity.
        /// </summary>
        public void SetUncenterMap()
        {
            centerMapCg.alpha = 0.5f;
        }
        
        /// <summary>
        /// Requires a player aircraft. It picks the GA or non-GA player icon and enables input on
        /// the canvas group, but leaves opacity to the LateUpdate fade. It rebuilds labels only for
        /// a different closest airport, then recenters.
        /// </summary>
        public void SetActive()
        {
            if (!commonData.PlayerData.playerAircraft)
                return;
            
            var isGa = commonData.PlayerData.playerAircraft.AircraftPerformanceData.isGA;
            playerAircraftNonGa.SetActive(!isGa);
            playerAircraftGa.SetActive(isGa);
            
            canvasGroup.blocksRaycasts = true; 
            canvasGroup.interactable = true;

            isActive = true;
            isTaxiMapActive.SetValue(true);

            onOpenTaxiMap.Invoke();

            var closestAirport = commonData.PlayerData.playerAircraft.ReturnClosestAirport();

            if (showingAirport != closestAirport)
                BuildAirport(closestAirport);

            CenterMapButton();
        }
        
        /// <summary>
        /// Hides immediately without fading, blocks input, clears the shared flag and hides any
        /// open traffic details.
        /// </summary>
        public void SetInactive()
        {
            isActive = false;
            alpha = 0;
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            
            isTaxiMapActive.SetValue(false);
            HideTrafficInfoPanel();
        }

        /// <summary>
        /// The header is the callsign, a space, then the flight number. The body is three
        /// bold-labeled lines, each ending with a &lt;br&gt; tag that TextMeshPro renders as a line
        /// break.
        /// </summary>
        public void ShowTrafficInfoPanel(Aircraft aircraft)
        {
            trafficInfoPanel.SetActive(true);
            trafficInfoHeader.text = aircraft.AircraftData.Callsign + " " + aircraft.AircraftData.FlightNumber;

            var planText = new StringBuilder();
            planText.Append("<b>Departure:</b> " + aircraft.FlightPlan.planDepartureIcao + "<br>");
            planText.Append("<b>Destination:</b> " + aircraft.FlightPlan.planDestinationIcao + "<br>");
            planText.Append("<b>Airframe:</b> " + aircraft.AircraftData.IcaoType + "<br>");
            trafficInfoText.text = planText.ToString();
        }

        public void HideTrafficInfoPanel()
        {
            trafficInfoPanel.SetActive(false);
        }

        #endregion

        #region BUILD_METHODS

        /// <summary>
        /// Destroys the previous airport label and all connection and gate labels, then creates new
        /// ones for the given airport. New labels spawn at the origin; LateUpdate moves them into
        /// place.
        /// </summary>
        private void BuildAirport(Airport airport)
        {
            showingAirport = airport;

            // Erase all prior information
            if (taxiMapAirportIcao != null)
                Destroy(taxiMapAirportIcao.RectTransform.gameObject);

            foreach (var sprite in taxiMapIcaos)
                Destroy(sprite.RectTransform.gameObject);

            taxiMapIcaos.Clear();
            
            foreach (var sprite in taxiMapGates)
                Destroy(sprite.RectTransform.gameObject);

            taxiMapGates.Clear();


            var taxiMapConnections = airport.airportInstance.AirportVisualizer.TaxiMapConnections;

            foreach (var connection in taxiMapConnections)
            {
                var labelExists = false;

                // Deduplicates connection labels. A connection is skipped when a label with the
                // same text already lies within 10 world units. Two points of one taxiway 6 units
                // apart get one label; at 12 units apart they get two.
                foreach (var taxiMapIcao in taxiMapIcaos)
                {
                    if (Vector3.Distance(connection.worldPos.Position, taxiMapIcao.WorldPos.Position) <
                        10.0f && taxiMapIcao.TextValue == connection.icao)
                    {
                        labelExists = true;
                        break;
                    }
                }

                if (!labelExists)
                {
                    var instance = Instantiate
                        (taxiMapIcaoPrefab, Vector3.zero, Quaternion.identity, taxiMapIcaoHolder);

                    instance.Sync(connection.icao, connection.worldPos);
                    taxiMapIcaos.Add(instance);
                }
            }
			
            foreach (var gate in airport.airportInstance.Airport.gates)
            {
                // Gates of type None get no label.
                if (gate.gateType == GateDetails.GateType.None)
                    continue;

                var instance = Instantiate
                    (taxiMapGateNumberPrefab, Vector3.zero, Quaternion.identity, taxiMapGateNumberHolder);

                // The type name is uppercased, and both military types read MILITARY; for example,
                // MilitaryCargo shows MILITARY. The formatted gate name follows on a second line.
                var text = gate.gateType.ToString();

                if (gate.gateType == GateDetails.GateType.MilitaryCargo 
                    || gate.gateType == GateDetails.GateType.MilitaryCombat)
                    text = "MILITARY";

                text = text.ToUpper();
                
                var textValue = text + "<br>" + StringUtilities.ParseGateSampleName(gate.gateNumber, gate.gateName, gate.gateSuffix);
                instance.Sync(textValue, new WorldPosition(gate.Position, commonData.PlayerData));
                taxiMapGates.Add(instance);
            }
			
            // Stored in a field so the next build can destroy it.
            taxiMapAirportIcao = Instantiate
                (taxiMapAirportIcaoPrefab, Vector3.zero, Quaternion.identity, taxiMapAirportIcaoHolder);
            
            taxiMapAirportIcao.Sync(airport.icaoId, new WorldPosition(airport.WorldCoord, commonData.PlayerData));
        }

        /// <summary>
        /// Event callback that supplies the map camera and allows LateUpdate to start projecting.
        /// </summary>
        private void RegisterTaxiMap(Camera targetCamera)
        {
            isInitialized = true;
            taxiMapCamera = targetCamera;
        }

        #endregion
        
        #region UNITY_FUNCTIONS

        /// <summary>
        /// Starting the timer here delays the first ground check by two seconds. SetInactive hides
        /// the panel at startup.
        /// </summary>
        private void Start()
        {
            checkGroundTimer = Time.unscaledTime;
            
            SetInactive();
        }

        private void Update()
        {
            if (!commonData.PlayerData.playerAircraft) return;
            // Throttles the check: with the timer at 10.0, a frame at 11.5 returns early, while a
            // frame at 12.0 runs and resets the timer to 12.0.
            if (Time.unscaledTime - checkGroundTimer < 2) return;
            checkGroundTimer = Time.unscaledTime;

            var isOnGround = commonData.PlayerData.playerAircraft.AircraftData.IsOnGround;
            mapButtonCg.alpha = isOnGround ? 1 : 0.2f;
            mapButtonCg.interactable = isOnGround;
            mapButtonCg.blocksRaycasts = isOnGround;

            // Taking off while the map is open closes it.
            if (isActive && !isOnGround)
            {
                SetInactive();
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the positions computed here use this
        /// frame's values.
        /// </summary>
        private void LateUpdate()
        {
            if (!isInitialized)
                return;

            if (!isActive)
                return;

            // Update the camera aspect from the viewport rect, since it doesn't allow dynamic resize on change
            var rectWidth = viewportRect.rect.width;
            var rectHeight = viewportRect.rect.height;
            // For example, an 800×400 rect gives an aspect of 2.
            var aspectRatio = rectWidth / rectHeight;
            taxiMapCamera.aspect = aspectRatio;

            // isActive is always true at this point because of the early return above, so alpha
            // always eases toward 1 at fadeInSpeed.
            var fade = isActive ? 1.0f : 0.0f;
            var speed = isActive ? fadeInSpeed : fadeOutSpeed;
            alpha = Mathf.Lerp(alpha, fade, Time.deltaTime * speed);
            canvasGroup.alpha = alpha;

            // Translate all the sprites
            SetSpriteWorldToScreen(playerAircraftRect, Vector3.zero);
            RotateSpriteByForwardDirection(playerAircraftRect, commonData.PlayerData.trueHeading);

            // While a group is fully transparent, its labels keep their last positions instead of
            // being reprojected.
            if (taxiMapIcaoCg.alpha > 0)
            {
                for (var i = 0; i < taxiMapIcaos.Count; i++)
                {
                    var taxiMapIcao = taxiMapIcaos[i];
                    SetSpriteWorldToScreen(taxiMapIcao.RectTransform, taxiMapIcao.WorldPos);
                }
            }

            if (taxiMapGateNumberCg.alpha > 0)
            {
                for (var i = 0; i < taxiMapGates.Count; i++)
                {
                    var taxiMapGate = taxiMapGates[i];
                    SetSpriteWorldToScreen(taxiMapGate.RectTransform, taxiMapGate.WorldPos);
                }
            }
            
            if (taxiMapAirportIcao)
                SetSpriteWorldToScreen(taxiMapAirportIcao.RectTransform, taxiMapAirportIcao.WorldPos);
            
            
            for (var i = 0; i < trafficClickers.Count; i++)
            {
                var trafficClicker = trafficClickers[i];
                var aircraft = trafficClicker.aircraft;

                // Uses Unity's object check to skip destroyed aircraft; their clicker stays in
                // place until unregistered.
                if (!aircraft)
                    continue;

                var worldPos = aircraft.WorldPosition;
                SetSpriteWorldToScreen(trafficClicker.clicker.ThisRect, worldPos);
            }

            // Apply style values per zoom
            var zoomValue = taxiMapZoomValueNormalized.Value;
            taxiMapIcaoCg.alpha = icaoFadeCurve.Evaluate(zoomValue);
            taxiMapAirportCg.alpha = airportIcaoFadeCurve.Evaluate(zoomValue);
            taxiMapGateNumberCg.alpha = gateFadeCurve.Evaluate(zoomValue);
        }

        #endregion

        #region CALLBACKS
        
        /// <summary>
        /// Duplicate registrations are ignored, keeping one clicker per aircraft.
        /// </summary>
        private void RegisterTrafficAircraft(Aircraft aircraft)
        {
            if (trafficClickers.FindIndex(x => x.aircraft == aircraft) != -1)
                return;

            var instance = Instantiate(trafficClickerPrefab, Vector3.zero, Quaternion.identity, trafficClickerHolder);
            instance.Sync(this, aircraft);
            var trafficClicker = new TrafficClicker {aircraft = aircraft, clicker = instance};
            trafficClickers.Add(trafficClicker);
        }

        /// <summary>
        /// Unknown aircraft are ignored. Otherwise the clicker object is destroyed and its list
        /// entry removed.
        /// </summary>
        private void UnregisterTrafficAircraft(Aircraft aircraft)
        {
            var targetIndex = trafficClickers.FindIndex(x => x.aircraft == aircraft);
            if (targetIndex == -1)
                return;

            var clicker = trafficClickers[targetIndex].clicker;
            Destroy(clicker.gameObject);
            trafficClickers.RemoveAt(targetIndex);
        }
        #endregion

        #region TRANSFORM

        private void RotateSpriteByForwardDirection(RectTransform targetRect, float heading)
        {
            targetRect.rotation = Quaternion.Euler(0, 0, -heading);
        }

        private void SetSpriteWorldToScreen(RectTransform targetRect, WorldPosition worldPos)
        {
            SetSpriteWorldToScreen(targetRect, worldPos.Position);
        }

        /// <summary>
        /// Scales the camera's 0–1 viewport point by the viewport rect size and writes it as the
        /// anchored position. A point at (0.25, 0.5) in an 800×400 rect becomes (200, 200). Points
        /// outside 0–1 land outside the rect.
        /// </summary>
        private void SetSpriteWorldToScreen(RectTransform targetRect, Vector3 position)
        {
            var screenPoint = taxiMapCamera.WorldToViewportPoint(position);
            var x = viewportRect.rect.size.x * screenPoint.x;
            var y = viewportRect.rect.size.y * screenPoint.y;
            
            targetRect.anchoredPosition = new Vector2(x, y);
        }

        #endregion

        #region UNITY_HOOKS

        /// <summary>
        /// Each subscription is paired with a removal in OnDisable, so a disabled panel receives no
        /// events.
        /// </summary>
        private void OnEnable()
        {
            onRegisterTaxiMap.OnEvent += RegisterTaxiMap;
            
            onUncenterMap.OnEvent += SetUncenterMap;

            onRegisterTaxiMapAircraft.OnEvent += RegisterTrafficAircraft;
            onUnregisterTaxiMapAircraft.OnEvent += UnregisterTrafficAircraft;
        }

        private void OnDisable()
        {
            onRegisterTaxiMap.OnEvent -= RegisterTaxiMap;
            
            onUncenterMap.OnEvent -= SetUncenterMap;

            onRegisterTaxiMapAircraft.OnEvent -= RegisterTrafficAircraft;
            onUnregisterTaxiMapAircraft.OnEvent -= UnregisterTrafficAircraft;
        }

        #endregion
    }
}
