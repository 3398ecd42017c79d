/*
 * Runs the client's screen flow from the update and legal screens through login and the main menu
 * to the live ATC screen, and starts the local server processes a session needs. Window-open
 * events arrive by index and route to per-panel setup, while OpenWindow records whether the ATC
 * screen is showing. Starting a flight runs two coroutines side by side: one scans for the server
 * process and sets serverRunning, and the other launches the server, waits on that flag and on the
 * simulator, then runs PanelSequence to load data and open the ATC screen. On the main menu,
 * Update shows a chain of one-time modals, each waiting until a close handler sets readyShowModals
 * again. The error and quit handlers undo the started state and stop all coroutines before
 * returning to a menu.
 */
using Michsky.MUIP;
using SpeechEngine;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UI.TaxiMap;
using UnityEngine;

namespace UI {
  public class MainInterface : MonoBehaviour {
    [SerializeField] private WindowManager windowManger;
    [SerializeField] private TMPro.TextMeshProUGUI tuneTitle;
    [SerializeField] private TMPro.TextMeshProUGUI version;
    [SerializeField] private CustomInputField idInput;
    [SerializeField] private SwitchManager runTrafficInjection;
    [SerializeField] private SwitchManager simConnectToggle;
    [SerializeField] private SwitchManager downloadFacilities;
    [SerializeField] private UnityEngine.UI.Toggle autoTuneToggle;
    [SerializeField] private UnityEngine.UI.Toggle autoRespondToggle;
    [SerializeField] private ProgressBar loadingBar;
    /// <summary>
    /// Its latitude and longitude are zeroed before a simulator connection, and PanelSequence polls
    /// them to tell when a real position has arrived.
    /// </summary>
    [SerializeField] private PlayerData playerData;
    [SerializeField] private GameObject debugControls;
    [SerializeField] private GameObject debugControlsButton;

    [Space]
    [SerializeField] private TransmissionLogController transmissionLogController;
    [SerializeField] private SimbriefDownloadPanel simbriefDownloadPanel;
    [SerializeField] private InfoBoxController infoBoxController;

    [Space]
    [SerializeField] private List<KeyRebindElement> rebindElements = new List<KeyRebindElement>();
    [Space]
    [SerializeField] private List<GameObject> donutButtons = new List<GameObject>();
    [Space]
    [SerializeField] private GameObject baseProductPurchaseButtonWarning;
    [SerializeField] private ButtonManager flyButton;

    [Space]
    [SerializeField] private ModalWindowManager exitFlightModal;
    [SerializeField] private ModalWindowManager wrongAirportModal;
    [SerializeField] private ModalWindowManager cannotConnectModal;
    [SerializeField] private ModalWindowManager introModal;
    [SerializeField] private ModalWindowManager uiSoundModal;
    [SerializeField] private ModalWindowManager passwordUpdatedModal;
    [SerializeField] private ModalWindowManager basePackageUpsellModal;
    [SerializeField] private ModalWindowManager purchaseConfirmationModalWindow;
    [SerializeField] private ModalWindowManager loggedOutModal;
    [SerializeField] private ModalWindowManager lowTimeModal;
    [SerializeField] private ModalWindowManager forgotPasswordEmailModal;
    [SerializeField] private ModalWindowManager linkDiscordModal;
    [Space]
    [SerializeField] private NotificationManager lowTimeNoification;
    [SerializeField] private NotificationManager noTimeNoification;

    [Space]
    [SerializeField] private LegalWindowGroups termsOfUseButtonGroup;
    [SerializeField] private LegalWindowGroups privacyPolicyButtonGroup;

    [Space]
    [SerializeField] private Animator tuneInPanelAnimator;
    [SerializeField] private CommonData commonData;
    [SerializeField] private MicrophoneTest microphoneTest;
    [SerializeField] private OptionsWindowManager optionsWindow;
    [SerializeField] private GameObject mainMenuDebugControls;
    [SerializeField] private GameObject splashScreen;
    [SerializeField] private AudioSource connectedBark;
    [SerializeField] private AudioSource nofiticationSfx;
    [SerializeField] private MainInterfaceErrorHandler interfaceErrorHandler;
    [SerializeField] private SessionInformationAsset sessionAsset;
    [SerializeField] private PuchaseConfirmationModal purchaseConfirmationModal;

    [Space]
    [SerializeField] private VoiceQualityValue controllerVoiceQuality;
    [SerializeField] private VoiceQualityValue trafficVoiceQuality;

    [Space]
    [SerializeField] private LoginPanel loginPanel;
    [SerializeField] private RegisterPanel registerPanel;
    [SerializeField] private AccountManagementPanel accountPanel;
    [SerializeField] private StorePanel storePanel;
    [SerializeField] private RoadmapPanel roadmapPanel;
    [SerializeField] private UpdaterPanel updaterPanel;
    [SerializeField] private DisclaimerPanel disclaimerPanel;
    [SerializeField] private AirportRadioListPanel radioCommsPanel;
    [SerializeField] private TaxiMapPanel taxiMapPanel;

    [Space]
    [SerializeField] private StringEvent onSetRadioTitle1;
    [SerializeField] private StringEvent onSetRadioTitle2;
    [SerializeField] private VoidEvent onAdvanceInterface;
    [SerializeField] private VoidEvent onLoadDebugObjects;
    [SerializeField] private VoidEvent onApplicationStart;
    [SerializeField] private VoidEvent onInitializeTrafficDataFeeder;
    [SerializeField] private VoidEvent onResetTraffic;
    [SerializeField] private VoidEvent onLowTransmissionTime;
    [SerializeField] private VoidEvent onNoTransmissionTime;
    [SerializeField] private VoidEvent restoreAllDefaults;
    [SerializeField] private VoidEvent onEscapeKey;
    [SerializeField] private LoadFacilitiesDataAsset loadFacilitiesDataAsset;
    [Space]
    [SerializeField] private StringValue simbriefId;
    /// <summary>
    /// Becomes true only at the end of PanelSequence, and every error or quit handler sets it
    /// false; the escape-key exit modal checks it.
    /// </summary>
    [SerializeField] private BoolValue applicationReady;
    /// <summary>
    /// Written only by OpenWindow and Awake; Update does nothing while it is true.
    /// </summary>
    [SerializeField] private BoolValue isOnAtcInterface;
    [SerializeField] private BoolValue IsSimconnectEnababled;

    [SerializeField] private GameObject welcomeAnimation;
    [SerializeField] private TMPro.TextMeshProUGUI welcomeText;
    [SerializeField] private Animator welcomeAnimator;

    /// <summary>
    /// These names are passed to windowManger.OpenWindow, and OpenWindow compares each one against
    /// windowNameAtc to set isOnAtcInterface.
    /// </summary>
    public const string windowUpdater = "Updater";
    public const string windowDisclaimer = "Disclaimer";
    public const string windowPrivacyPolicy = "PrivacyPolicy";
    public const string windowTermsOfUse = "TermsOfUse";
    public const string windowNameLogin = "Login";
    public const string windowNameRegister = "Register";
    public const string windowNameLoading = "Loading";
    public const string windowNameAtc = "ATCInterface";
    public const string windowNameMainMenu = "MainMenu";
    public const string windowNameStore = "Store";
    public const string windowNameWaitPurchase = "WaitingForPurchase";
    public const string windowNameWaitSimConnection = "WaitSimConnection";
    public const string windowMicrophoneTest = "MicrophoneTest";
    public const string windowAccount = "Account";
    private const string welcomeKey = "Welcome_Transition";

    /// <summary>
    /// Only the first updater open outside the editor waits 2.1 seconds before the panel
    /// initializes.
    /// </summary>
    private bool firstUpdater = true;
    /// <summary>
    /// True from each login panel open until the welcome animation has played once on the main
    /// menu.
    /// </summary>
    private bool loggingIn = true;

    /// <summary>
    /// Set by the process scan in WaitForSeverRunningAsync; while true, StartProgramAsync skips
    /// both the port search and the server launch.
    /// </summary>
    private bool serverRunning;

    private string radioTitle1 = string.Empty;
    private string radioTitle2 = string.Empty;

    /// <summary>
    /// Chooses whether closing options returns to the ATC screen or to the main menu.
    /// </summary>
    private bool programStarted;
    private const float serverWaitTimeoutDuration = 20f;
    /// <summary>
    /// Holds the Time.time at which the current wait began, not a remaining time; each wait loop
    /// compares the elapsed time against 20 seconds.
    /// </summary>
    private float serverWaitTimeout;

    /// <summary>
    /// Lets the microphone test return by index to whichever window opened it.
    /// </summary>
    private int micTestLastWindowIndex;
    /// <summary>
    /// Update shows no modal while this is false; each modal step clears it, and a close or
    /// complete handler sets it again.
    /// </summary>
    private bool readyShowModals;
    /// <summary>
    /// None of these flags is reset in this class, so each modal check runs at most once per
    /// component lifetime.
    /// </summary>
    private bool shownPrivacyModal;
    private bool shownUpsellModal;
    private bool shownUpdateEmailModal;
    private bool shownFirstMainMenuModal;
    private bool shownDiscordLinkModal;


    /// <summary>
    /// Set when a purchase confirmation modal opens, then reported as viewed when that modal is
    /// closed.
    /// </summary>
    public string showingPurchaseConfirmProductId;
    /// <summary>
    /// True only when the legal screens were opened from the account screen; it decides where they
    /// continue and which button group they show.
    /// </summary>
    private bool legalFromAccount;

    /// <summary>
    /// Tears everything down, including serverRunning, so the next start searches for a port and
    /// launches the server again. StopAllCoroutines also ends any start sequence or PanelSequence
    /// still running on this component before the menu opens.
    /// </summary>
    public void OnErrorOccurredKickToMain() {
      programStarted = false;
      applicationReady.SetValue(false);
      serverRunning = false;
      onResetTraffic.Invoke();
      if (Singleton<ToolbarServer>.main.IsToolbarServerRunning) {
        Singleton<ToolbarServer>.main.StopServer();
      }
      Singleton<ServerUtilitiesCommunicator>.main.DisconnectFromFrequencyConnectWS();
      StopAllCoroutines();
      OpenWindow(windowNameMainMenu);
    }

    /// <summary>
    /// Like the kick to main, but it also clears the remembered login. serverRunning is left as it
    /// was.
    /// </summary>
    public void OnErrorOccurredKickLogin() {
      programStarted = false;
      PlayerPrefs.SetInt("rememberMe", 0);
      applicationReady.SetValue(false);
      onResetTraffic.Invoke();
      if (Singleton<ToolbarServer>.main.IsToolbarServerRunning) {
        Singleton<ToolbarServer>.main.StopServer();
      }
      Singleton<ServerUtilitiesCommunicator>.main.DisconnectFromFrequencyConnectWS();
      StopAllCoroutines();
      OpenWindow(windowNameLogin);
    }

    /// <summary>
    /// Keeps the frequency connection and serverRunning, so the next start reuses the running
    /// server and skips the port search and launch.
    /// </summary>
    public void OnQuitToMainMenu() {
      programStarted = false;
      applicationReady.SetValue(false);
      onResetTraffic.Invoke();
      if (Singleton<ToolbarServer>.main.IsToolbarServerRunning) {
        Singleton<ToolbarServer>.main.StopServer();
      }
      StopAllCoroutines();
      OpenWindow(windowNameMainMenu);
    }

    /// <summary>
    /// A stored nonzero agreementsSeen skips the disclaimer and legal screens and goes straight to
    /// login.
    /// </summary>
    public void TryContinueFromUpdaterPanel() {
      legalFromAccount = false;

      bool previouslyViewedWarnings = PlayerPrefs.GetInt("agreementsSeen") != 0;
      if (previouslyViewedWarnings) {
        OpenWindow(windowNameLogin);
      } else {
        OpenWindow(windowDisclaimer);
      }
    }

    /// <summary>
    /// From the account screen, terms of use return to the account screen; otherwise they lead on
    /// to the privacy policy.
    /// </summary>
    public void ContinueFromTermsOfUse() {
      if (legalFromAccount) {
        OpenWindow(windowAccount);
      } else {
        OpenWindow(windowPrivacyPolicy);
      }
    }

    public void ContinueFromPrivacyPolicy() {
      if (legalFromAccount) {
        OpenWindow(windowAccount);
      } else {
        OpenWindow(windowNameLogin);
      }
    }

    /// <summary>
    /// Clears the agreement flag so the next launch shows the legal screens again, then quits.
    /// </summary>
    public void DeclineAgreements() {
      PlayerPrefs.SetInt("agreementsSeen", 0);
      Application.Quit();
    }

    public void OpenLegal() {
      legalFromAccount = true;
    }

    public void OnDiscordButton() {
      Application.OpenURL("https://discord.gg/example-invite");
    }

    /// <summary>
    /// Candidates are tried in array order, and the first one that binds is written to the config
    /// file. When none binds, the result is false and the config is left untouched.
    /// </summary>
    private bool FindOpenPort() {
      int[] ports = new int[] {
        49152, 49200, 49350, 49500, 49650, 49800,
        50000, 50200, 50350, 50500, 50700, 50850,
        51000, 51200, 51400, 51600, 51800,
        52000, 52200, 52400, 52600, 52800,
        53000, 53200, 53400, 53600, 53800,
        54000, 54200, 54400
      };

      for (int i = 0; i < ports.Length; i++) {
        if (IsPortAvailable(ports[i])) {
          EventLogger.Log($"Found an open port at: {ports[i]}", false);
          KeyBindingMapper.UpdatePortInConfigFile(ports[i]);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The ID must be non-empty and parse as an int: "12345" passes, "" or "abc" is rejected. Both
    /// coroutines start in the same frame, so the server scan and the start sequence run side by
    /// side.
    /// </summary>
    public void StartProgram() {
      if (string.IsNullOrEmpty(idInput.inputText.text) || !int.TryParse(idInput.inputText.text, out _)) {
        interfaceErrorHandler.DisplayError("Must input a valid Simbrief ID!", false, false);
        return;
      }

      // Any running process with this name marks the session as the 2024 simulator; otherwise the
      // session is treated as 2020.
      var procList = Process.GetProcessesByName("FlightSimulator2024");
      commonData.PlayerData.simIs2024 = procList.Length > 0;

      EventLogger.Log("Detected Microsoft Flight Simulator " + (commonData.PlayerData.simIs2024 ? "2024" : "2020") + " is in use", false);

      StartCoroutine(WaitForSeverRunningAsync());
      StartCoroutine(StartProgramAsync());
    }


    /// <summary>
    /// Either voice set to Premium with fewer than 10000 standard units opens the low-time modal
    /// and does not start. For example, 9000 units with a premium traffic voice stops here.
    /// </summary>
    public void OnStartProgramButton() {
      bool hasPremuiumVoice = controllerVoiceQuality.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Premium
                              || trafficVoiceQuality.speechVoiceQuality == SpeechGenerator.SpeechVoiceQuality.Premium;

      if (sessionAsset.StandardUnits < 10000 && hasPremuiumVoice) {
        lowTimeModal.Open();
        return;
      }
      StartProgram();
    }

    /// <summary>
    /// Launches the local server, waits for it and for the simulator, connects the remaining
    /// services, then hands off to PanelSequence. Each wait aborts with an error after 20 seconds.
    /// </summary>
    private IEnumerator StartProgramAsync() {
      if (!Application.isEditor && string.IsNullOrEmpty(idInput.inputText.text)) {
        yield break;
      }
      string SIMBRIEF = idInput.inputText.text;


      simbriefId.SetValue(SIMBRIEF);
      // int.Parse relies on StartProgram having already checked that the text parses.
      PlayerPrefs.SetInt("simbriefId", int.Parse(SIMBRIEF));

      OpenWindow(windowNameWaitSimConnection);
      // The && short-circuits, so no port search is made once a server is known to be running.
      if (!serverRunning && !FindOpenPort()) { //look for valid port first
        interfaceErrorHandler.DisplayError("Unable to find open Port", false, false);
        yield break;
      }

      string token = MetarHandler.GetToken();

      Directory.CreateDirectory(Constants.terrainDonwloadPath); //This is required until we can guarantee Simbrief datafiles have been updated

      Process process = new Process {
        StartInfo = {
          UseShellExecute = false,
          RedirectStandardOutput = true,
          CreateNoWindow = true,
          WorkingDirectory = Application.streamingAssetsPath
        }
      };
      // The token is always the first argument, and "true" is added as the second only when
      // facility download is on.
      process.StartInfo.ArgumentList.Add(token);
      if (downloadFacilities.isOn) {
        process.StartInfo.ArgumentList.Add("true");
      }

      // The batch file is started only when no server was found; the config is written first so
      // the server reads the new database path and port.
      if (!serverRunning) {
        UpdateConfigFile(process.StartInfo.WorkingDirectory);
        process.StartInfo.FileName = Application.streamingAssetsPath + "/run.bat";
        process.Start();
        // The redirected output is read and dropped, so a full pipe never blocks the server.
        process.BeginOutputReadLine();
      }
      if (downloadFacilities.isOn) {
        Singleton<SimConnectServerCommunicator>.main.loadRawfileOnly = true;
        loadFacilitiesDataAsset.StartLoadFacilityData();
      }

      // The timeout is measured from here, after the launch, in scaled game time.
      serverWaitTimeout = Time.time;
      while (!serverRunning) {
        if (Time.time - serverWaitTimeout > serverWaitTimeoutDuration) {
          interfaceErrorHandler.DisplayError("Connection cannot be made! Aborting.", true, false);
          yield break;
        }
        yield return null;
      }

      if (simConnectToggle.isOn) {
        // Zeroing the position lets PanelSequence's wait on 0,0 hold until the simulator reports a
        // fresh position.
        playerData.playerLatitude = 0;
        playerData.playerLongitude = 0;
        Singleton<SimConnectServerCommunicator>.main.ConnectToSimConnectWS();

        Singleton<SimConnectServerCommunicator>.main.ConnectToSimconnectDLL();

        serverWaitTimeout = Time.time;
        // Both the socket connection and the DLL initialization must report ready before the
        // sequence continues.
        while (!Singleton<SimConnectServerCommunicator>.main.IsConnected || !Singleton<SimConnectServerCommunicator>.main.isInitializedDirectSimmconnect) {
          if (Time.time - serverWaitTimeout > serverWaitTimeoutDuration) {
            interfaceErrorHandler.DisplayError("No response from simulator. Aborting.", true, false);
            yield break;
          }
          yield return null;
        }
      }

      if (!Singleton<ServerUtilitiesCommunicator>.main.IsConnected) {
        Singleton<ServerUtilitiesCommunicator>.main.ConnectToFrequencyConnectWS();
      }


      if (!Singleton<ToolbarServer>.main.IsToolbarServerRunning) {
        Singleton<ToolbarServer>.main.StartServer();
      }


      //reload all key bindings
      foreach (KeyRebindElement element in rebindElements)
        element.LoadAllBindings();

      // Info boxes and transmission logs are cleared so a new session starts without the previous
      // one's entries.
      infoBoxController.ClearInfoBoxes();
      transmissionLogController.ClearAllLogs();

      // PanelSequence runs as its own coroutine, so it continues after this one ends.
      StartCoroutine(PanelSequence());
    }

    /// <summary>
    /// Waits 1 second, then scans up to six times, 5 seconds apart, so scans fall at about 1, 6,
    /// 11, 16, 21 and 26 seconds. Only the first four land inside StartProgramAsync's 20-second
    /// wait, which starts in the same frame.
    /// </summary>
    private IEnumerator WaitForSeverRunningAsync() {
      yield return new WaitForSeconds(1f);
      int iterationCount = 0;

      while (true) {
        Process[] processList = Process.GetProcesses();

        foreach (Process process in processList) {
          // Reading HasExited or ProcessName can throw for processes that ended or cannot be
          // accessed; such processes are skipped.
          try {
            if (!process.HasExited && process.ProcessName == "simconnect_ws") {
              EventLogger.Log("SimConnectServerCommunicator: server process found!", false);
              serverRunning = true;
              yield break; // Exit the coroutine if a matching process is found
            }
          } catch (System.InvalidOperationException) {
            // The process was not associated with the Process object.
          } catch (System.ComponentModel.Win32Exception) {
            // Access to the process was denied.
          }
        }

        // The counter reaches 6 after the sixth scan, which ends the loop without setting
        // serverRunning.
        if (++iterationCount > 5) {
          break;
        }

        yield return new WaitForSeconds(5f);
      }
    }

    /// <summary>
    /// Kills every process named simconnect_ws that can be reached, and skips the rest with the
    /// same exception handling as the scan.
    /// </summary>
    public void KillAnyRunningServers() {
      Process[] processList = Process.GetProcesses();

      foreach (Process process in processList) {
        try {
          if (!process.HasExited && process.ProcessName == "simconnect_ws") {
            process.Kill();
          }
        } catch (System.InvalidOperationException) {
          // The process was not associated with the Process object.
        } catch (System.ComponentModel.Win32Exception) {
          // Access to the process was denied.
        }
      }
    }

    /// <summary>
    /// The indices follow the window manager's window order. Index 0 is the updater, 3 the privacy
    /// policy, 4 login and 6 the main menu; indices without a case do nothing.
    /// </summary>
    public void OnWindowOpenEvent(int index) {
      switch (index) {
        case 0:
          //updater panel
          OnUpdaterPanelOpen();
          break;
        case 1:
          OnDisclaimerPanel();
          break;
        case 2:
          OnTermsOfUsePanelOpen();
          break;
        case 3:
          OnPrivacyPolicyOpen();
          break;
        case 4:
          OnLoginPanelOpen();
          break;
        case 5:
          OnRegisterPanelOpen();
          break;
        case 6:
          OnMainMenuInit();
          break;
        case 7:
          OnOptionsMenuPanelOpen();
          break;
        case 8:
          OnAccountManagementPanelOpen();
          break;
        case 9:
          OnStorePanelOpen();
          break;
        case 10:
          OnRoadmapPanelOpen();
          break;
      }
    }

    public void DeletePlayerPrefs() {
      PlayerPrefs.DeleteAll();
    }

    /// <summary>
    /// The index is stored before opening the test window, because opening it changes the current
    /// index.
    /// </summary>
    public void MicrophoneTestButton() {
      micTestLastWindowIndex = windowManger.currentWindowIndex;
      OpenWindow(windowMicrophoneTest);
      microphoneTest.Inititalize();
    }

    public void ConcludeMicrophoneTest() {
      windowManger.OpenWindowByIndex(micTestLastWindowIndex);
    }

    /// <summary>
    /// Reads the stored config, logs its port and bindings, points the database path at the given
    /// directory joined with the flight database path, then writes the config back.
    /// </summary>
    private void UpdateConfigFile(string path) {
      KeyBindingMapper.Configuration config = KeyBindingMapper.ReadConfigFromFile();
      EventLogger.Log(string.Format("Configuration: Sim port {0}, Key binding {1}", config.sim_port, string.Join(", ", config.key_bindings)), true);

      config.database = path + Constants.flightDBPath;
      KeyBindingMapper.WriteConfigAlertServer(config);
    }

    public void CloseIntroModal() {
      readyShowModals = true;
      introModal.Close();
    }

    /// <summary>
    /// Opens the store directly through windowManger, so isOnAtcInterface keeps its previous value.
    /// </summary>
    public void UpsellBuyNowButton() {
      readyShowModals = true;
      windowManger.OpenWindow(windowNameStore);
    }

    public void UpsellCancelButton() {
      readyShowModals = true;
    }

    public void OnOpenPricingModal() {
      Application.OpenURL("https://www.radiosim.example/pricing");
    }

    public void OpenLoggedOutModal() {
      loggedOutModal.Open();
    }

    /// <summary>
    /// The modal chain resumes only after the server call marking the product as viewed has
    /// finished.
    /// </summary>
    public void OnPurchaseViewedCloseModal() {
      OpenWindow(windowNameStore);
      StartCoroutine(OnPurchaseViewedCloseModalAsync());
    }

    private IEnumerator OnPurchaseViewedCloseModalAsync() {
      yield return Singleton<RemoteServerConnectionManager>.main.SetProductViewed(showingPurchaseConfirmProductId);
      readyShowModals = true;
    }

    private void OnShowLowTimeNotification() {
      lowTimeNoification.Open();
      nofiticationSfx.Play();
    }

    private void OnShowNoTimeNotification() {
      noTimeNoification.Open();
      nofiticationSfx.Play();
    }

    /// <summary>
    /// Modals may show again, and the return target depends on whether a session has started.
    /// </summary>
    public void CloseOptionsButton() {
      readyShowModals = true;
      optionsWindow.OnClose();
      string window = programStarted ? windowNameAtc : windowNameMainMenu;
      OpenWindow(window);
    }

    public void ToggleDebugControls() {
      debugControls.SetActive(!debugControls.activeSelf);
    }

    public void OpenUISoundModal() {
      uiSoundModal.Open();
    }

    public void OpenPasswordUpdatedModal() {
      passwordUpdatedModal.Open();
    }

    public void OpenForgotPasswordEmailModal() {
      forgotPasswordEmailModal.Open();
    }

    /// <summary>
    /// Every window change that should update isOnAtcInterface must go through here; direct
    /// windowManger calls leave the flag unchanged.
    /// </summary>
    public void OpenWindow(string goWindow) {
      isOnAtcInterface.SetValue(goWindow == windowNameAtc);
      windowManger.OpenWindow(goWindow);
    }

    public void OnMainMenuAnimationComplete() {
      readyShowModals = true;
    }

    public void OnUpdateEmailModalClosed() {
      readyShowModals = true;
    }

    /// <summary>
    /// The radio comms and taxi map panels are exclusive: opening either one deactivates the other.
    /// </summary>
    public void OnToggleRadioCommsPanel() {
      taxiMapPanel.SetInactive();
    }

    public void OnToggleTaxiMapPanel() {
      radioCommsPanel.SetInactive();
    }

    /// <summary>
    /// Waits for a simulator position when a connection is requested, runs the loading steps, then
    /// opens the ATC screen and marks the application ready.
    /// </summary>
    private IEnumerator PanelSequence() {
      float startTime = Time.realtimeSinceStartup;
      bool simConnectActive = false;
      // The casts drop the fractions, so a latitude of 0.7 and a longitude of -0.4 still count as
      // no position, and the wait continues.
      while (simConnectToggle.isOn && ((int)playerData.playerLatitude == 0 && (int)playerData.playerLongitude == 0)) {
        if (!simConnectActive) {
          OpenWindow(windowNameWaitSimConnection);
          simConnectActive = true;
        }
        yield return null;

        // This timeout uses real time, unlike the scaled-time waits in StartProgramAsync, and
        // gives up after 30 seconds with the cannot-connect modal.
        if (Time.realtimeSinceStartup - startTime > 30) {
          cannotConnectModal.Open();
          yield break;
        }
      }
      IsSimconnectEnababled.SetValue(simConnectToggle.isOn);
      onApplicationStart.Invoke();

      OpenWindow(windowNameLoading);
      yield return new WaitForSeconds(1f);
      loadingBar.SetPercent(0);
      yield return null;


      loadingBar.SetPercent(25);
      yield return null;

      EventLogger.Log("Checking if the runTrafficInjection.isOn", false);
      // With traffic on, both traffic flags are reset before the feeder starts. With traffic off,
      // loading is marked complete at once so nothing waits on traffic.
      if (runTrafficInjection.isOn) {

        commonData.TrafficReadyForSpawning.SetValue(false);
        commonData.TrafficLoadingComplete.SetValue(false);
        onInitializeTrafficDataFeeder.Invoke();
      } else {
        commonData.TrafficLoadingComplete.SetValue(true);
      }

      loadingBar.SetPercent(70);
      yield return null;

      AirspaceData.Initialize();

      loadingBar.SetPercent(100);
      yield return null;

      yield return new WaitForSeconds(0.2f);
      onLoadDebugObjects.Invoke();
      connectedBark.Play();

      // The ATC screen opens before programStarted and applicationReady are set, so the escape-key
      // modal becomes available only after the switch.
      simbriefDownloadPanel.OnInitializePanel();
      OpenWindow(windowNameAtc);
      programStarted = true;
      applicationReady.SetValue(true);
      yield return new WaitForSeconds(1f);

      // A stored value of 1 turns the toggle on; any other value, including an unset 0, turns it
      // off.
      bool isAutoTune = PlayerPrefs.GetInt("autoTune") == 1;
      bool isAutoRespond = PlayerPrefs.GetInt("autoRespond") == 1;
      autoTuneToggle.isOn = isAutoTune;
      autoRespondToggle.isOn = isAutoRespond;
      debugControlsButton.SetActive(Application.isEditor);
    }

    /// <summary>
    /// Steps to the next window but skips index 3. From the terms screen at index 2, for example,
    /// the next index would be 3, so login at 4 opens instead.
    /// </summary>
    private void AdvancePanel() {
      if (windowManger.currentWindowIndex + 1 == 3) {
        windowManger.OpenWindowByIndex(4);
      } else {
        windowManger.NextWindow();
      }
    }

    /// <summary>
    /// Only the first title is also sent to the toolbar server as the current facility.
    /// </summary>
    private void SetRadioTitle1(string text) {
      tuneInPanelAnimator.Play("TuneIn");
      radioTitle1 = text;

      Singleton<ToolbarServer>.main.UpdateFacility(text);

      SetRadioTitles();
    }

    private void SetRadioTitle2(string text) {
      tuneInPanelAnimator.Play("TuneIn");
      radioTitle2 = text;

      SetRadioTitles();
    }

    private void SetRadioTitles() {
      // With titles "A" and "B" the text is "Comm 1: A<br>Comm 2: B"; with an empty second title
      // it is just "A".
      string line = (!string.IsNullOrEmpty(radioTitle2)) ? "Comm 1: " + radioTitle1 + "<br>Comm 2: " + radioTitle2 : radioTitle1;
      tuneTitle.text = line;
    }

    private void OnDisclaimerPanel() {
      disclaimerPanel.Initialize();
    }

    /// <summary>
    /// From the account screen the first button group shows; otherwise the second does.
    /// </summary>
    private void OnTermsOfUsePanelOpen() {
      if (legalFromAccount) {
        termsOfUseButtonGroup.SetFirstGroup();
      } else {
        termsOfUseButtonGroup.SetSecondGroup();
      }
    }

    private void OnPrivacyPolicyOpen() {
      if (legalFromAccount) {
        privacyPolicyButtonGroup.SetFirstGroup();
      } else {
        privacyPolicyButtonGroup.SetSecondGroup();
      }
    }

    private void OnUpdaterPanelOpen() {
      StartCoroutine(OpenUpdatePanelAsync());
    }

    /// <summary>
    /// In the editor the splash screen is hidden at once. Outside it, the first open waits 2.1
    /// seconds and later opens do not wait.
    /// </summary>
    private IEnumerator OpenUpdatePanelAsync() {
      if (Application.isEditor) {
        splashScreen.SetActive(false);
      } else if (firstUpdater) {
        firstUpdater = false;
        yield return new WaitForSeconds(2.1f);
      }

      updaterPanel.OnPanelOpened();
    }

    private void OnLoginPanelOpen() {
      // Reaching login records that the agreements were seen, so later launches skip the legal
      // screens.
      PlayerPrefs.SetInt("agreementsSeen", 1);
      loginPanel.OnPanelOpened();
      loggingIn = true;
    }

    private void OnOptionsMenuPanelOpen() {
      optionsWindow.OnPanelOpened();
    }

    private void OnRegisterPanelOpen() {
      registerPanel.OnPanelOpened();
    }

    private void OnAccountManagementPanelOpen() {
      accountPanel.OnPanelOpened();
    }

    private void OnStorePanelOpen() {
      storePanel.OnPanelOpened();
    }

    private void OnRoadmapPanelOpen() {
      roadmapPanel.OnPanelOpened();
    }

    /// <summary>
    /// Resets defaults and fills the menu from stored and session data. After a fresh login outside
    /// the editor, modals wait for the welcome animation; otherwise they may show right away.
    /// </summary>
    private void OnMainMenuInit() {
      restoreAllDefaults.Invoke();
      readyShowModals = false;

      if (loggingIn && !Application.isEditor) {
        welcomeText.text = "Welcome " + sessionAsset.UserName;
        welcomeAnimation.SetActive(true);
        welcomeAnimator.Play(welcomeKey);
        loggingIn = false;
      } else {
        readyShowModals = true;
        welcomeAnimation.SetActive(false);
      }

      // An unset key reads as 0, which is treated as no stored ID.
      int simbridId = PlayerPrefs.GetInt("simbriefId");
      if (simbridId == 0) {
        idInput.inputText.text = string.Empty;
        idInput.AnimateOut();
      } else {
        idInput.inputText.text = simbridId.ToString();
        idInput.UpdateStateInstant();
      }

      // The traffic switch is only ever turned on here, never off.
      if (commonData.VersionMaster.BuildVersion.EnableTraffic) {
        runTrafficInjection.SetOn();
      }

      if (!Application.isEditor) {
        simConnectToggle.SetOn();
        mainMenuDebugControls.SetActive(false);
      }

      foreach (GameObject donutButton in donutButtons) {
        donutButton.SetActive(sessionAsset.HasSupportPack);
      }

      // Without the base product, the warning shows and the fly button cannot be used.
      bool hasBatc = sessionAsset.HasBatcProduct;
      baseProductPurchaseButtonWarning.SetActive(!hasBatc);
      flyButton.isInteractable = hasBatc;
      flyButton.UpdateUI();
    }

    /// <summary>
    /// Escape opens the exit modal only while a session is ready.
    /// </summary>
    private void OnTryShowExitFlightModal() {
      if (!applicationReady.Value) {
        return;
      }
      exitFlightModal.Open();
    }

    /// <summary>
    /// Each frame runs at most one modal step, in order: first-start intro, email update, upsell,
    /// Discord link, main menu intro, then purchase confirmations. A step that opens a modal clears
    /// readyShowModals and returns, so the next step waits for a close handler.
    /// </summary>
    private void Update() {
      if (isOnAtcInterface.Value) {
        return;
      }

      if (!readyShowModals) {
        return;
      }

      if (!shownPrivacyModal) {
        shownPrivacyModal = true;
        int firstStartValue = PlayerPrefs.GetInt("firststart");
        if (firstStartValue == 0) {
          readyShowModals = false;
          introModal.Open();
          PlayerPrefs.SetInt("firststart", 1);
          return;
        }
      }

      if (!shownUpdateEmailModal) {
        shownUpdateEmailModal = true;
        if (!sessionAsset.IsEmailValid) {
          readyShowModals = false;
          accountPanel.OnOpenUpdateEmailModal();
          return;
        }
      }

      if (!shownUpsellModal) {
        shownUpsellModal = true;
        if (!sessionAsset.HasBatcProduct) {
          readyShowModals = false;
          basePackageUpsellModal.Open();
          return;
        }
      }

      if (!shownDiscordLinkModal) {
        shownDiscordLinkModal = true;
        int dontShowDiscordLinkModal = PlayerPrefs.GetInt("dontShowDiscordLinkModal");
        // The Discord prompt needs the base product, an unlinked account and no stored opt-out.
        if (!sessionAsset.HasLinkedDiscord && sessionAsset.HasBatcProduct && dontShowDiscordLinkModal == 0) {
          readyShowModals = false;
          linkDiscordModal.Open();
          return;
        }
      }

      if (!shownFirstMainMenuModal) {
        shownFirstMainMenuModal = true;
        int mainMenuIntroValue = PlayerPrefs.GetInt("mainMenuIntro");
        if (mainMenuIntroValue == 0) {
          readyShowModals = false;
          introModal.Open();
          PlayerPrefs.SetInt("mainMenuIntro", 1);
          return;
        }
      }

      // Only the first confirmation is shown, because of the break; while confirmations remain
      // unviewed, the check repeats once modals are ready again.
      if (sessionAsset.HasUnviewedProductConfirmations) {
        foreach (string c in sessionAsset.ProductConfirmations) {
          readyShowModals = false;
          purchaseConfirmationModalWindow.Open();
          purchaseConfirmationModal.OnOpenModal(c);
          showingPurchaseConfirmProductId = c;
          break;
        }
      }
    }

    /// <summary>
    /// Binding a TCP socket on loopback tests whether the port is free, and disposing the socket
    /// releases it. A SocketException means the port is taken; other exceptions are not caught.
    /// </summary>
    private bool IsPortAvailable(int port) {
      try {
        var ipEndPoint = new System.Net.IPEndPoint(System.Net.Dns.GetHostAddresses("127.0.0.1")[0], port);
        using (var socket = new System.Net.Sockets.Socket(ipEndPoint.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)) {
          socket.Bind(ipEndPoint);
        }
        return true;
      } catch (System.Net.Sockets.SocketException) {
        return false;
      }
    }

    private void Awake() {
      isOnAtcInterface.SetValue(false);
      applicationReady.SetValue(false);
      windowManger.OpenWindowByIndex(0);
      // Stray server processes are killed before any start, so the later name scan does not find
      // one left over from before.
      KillAnyRunningServers();
      serverRunning = false;
      version.text = "v " + commonData.VersionMaster.BuildVersion.Version;
      debugControls.SetActive(false);
    }

    /// <summary>
    /// Subscriptions here are removed in OnDisable; the two lists must stay paired, or handlers
    /// pile up each time the component is re-enabled.
    /// </summary>
    private void OnEnable() {
      onAdvanceInterface.OnEvent += AdvancePanel;
      onSetRadioTitle1.OnEvent += SetRadioTitle1;
      onSetRadioTitle2.OnEvent += SetRadioTitle2;
      onLowTransmissionTime.OnEvent += OnShowLowTimeNotification;
      onNoTransmissionTime.OnEvent += OnShowNoTimeNotification;

      onEscapeKey.OnEvent += OnTryShowExitFlightModal;
    }

    private void OnDisable() {
      onAdvanceInterface.OnEvent -= AdvancePanel;
      onSetRadioTitle1.OnEvent -= SetRadioTitle1;
      onSetRadioTitle2.OnEvent -= SetRadioTitle2;
      onLowTransmissionTime.OnEvent -= OnShowLowTimeNotification;
      onNoTransmissionTime.OnEvent -= OnShowNoTimeNotification;

      onEscapeKey.OnEvent -= OnTryShowExitFlightModal;
    }
  }
}
