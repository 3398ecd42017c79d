/*
 * Wires the interface objects of the built scene the way an inspector would, mostly through
 * reflection on private fields and persistent UnityEvent listeners stored with the scene. A local
 * Window helper looks windows up by name in the WindowManager and is used throughout to parent new
 * objects. The input asset is built before the rebind rows because each row references one of its
 * actions. The ATC window object is fetched once and shared by its overlays and log filters.
 */
using System;
using System.Collections.Generic;
using Michsky.MUIP;
using UI;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static partial class SceneBuilder
{
    // The interface as the inspector held it: the options' widget events and voice samples, the
    // roadmap, the input actions that PlayerInput hands to InputManager ("Invoke Unity Events"), the
    // key rebinding rows of the options window (each with its slot in the helper's key_bindings), the
    // auto-tune/auto-respond toggles, and the ATC window's overlays, buttons and log filters.
    static partial void ConfigureInterface(Scene scene)
    {
        var main = scene.Get<MainInterface>();
        // The field name is read exactly as spelled. FieldValue returns an object, so each use
        // casts it to the expected type.
        var windows = (WindowManager)FieldValue(main, "windowManger");
        // Returns the object of the window entry whose windowName matches; every later parenting
        // goes through this.
        GameObject Window(string name) => windows.windows.Find(w => w.windowName == name).windowObject;

        // The fly button sits on the main menu and calls OnStartProgramButton.
        var fly = (ButtonManager)FieldValue(main, "flyButton");
        // worldPositionStays false keeps the button's local layout inside the menu window.
        fly.transform.SetParent(Window(MainInterface.windowNameMainMenu).transform, false);
        // AddPersistentListener writes the listener into the serialized event, so it is saved with
        // the scene, unlike a runtime AddListener.
        UnityEventTools.AddPersistentListener(fly.onClick, main.OnStartProgramButton);

        var options = scene.Get<OptionsWindowManager>();
        SetField(options, "optionsPanel", Window("Options"));
        // Each slider's onValueChanged passes its float value straight to the matching handler on
        // the options manager.
        foreach (var (slider, changed) in new (string, UnityAction<float>)[] { ("voiceVolumeSlider", options.OnSetMasterVolume),
            ("parkedDensitySlider", options.OnParkedDensityChanged), ("departuresDensitySlider", options.OnDepartureDensityChanged),
            ("arrivalsDensitySlider", options.OnArrivalDensityChanged), ("enrouteDensitySlider", options.OnEnrouteDensityChanged) })
            UnityEventTools.AddPersistentListener(((Slider)FieldValue(options, slider)).onValueChanged, changed);
        UnityEventTools.AddPersistentListener(((CustomDropdown)FieldValue(options, "autoRespondDropdown")).onValueChanged, options.OnSetAutoRespondCharacter);
        // The mic dropdown's handler takes no argument, so it is added as a void listener and does
        // not receive the chosen index.
        UnityEventTools.AddVoidPersistentListener(((CustomDropdown)FieldValue(options, "micInputDropdown")).onValueChanged, options.MicDropdownValueChanged);
        foreach (var (group, changed) in new (string, UnityAction<int>)[]
            { ("controllerVoiceQualityGroup", options.OnControllerQualityChanged), ("trafficVoiceQualityGroup", options.OnTrafficQualityChanged) })
        {
            var dropdown = (CustomDropdown)FieldValue(FieldValue(options, group), "voiceQualityDropdown");
            // Items are created in order, so the handler receives 0 for Off, 1 for Basic and 2 for
            // Premium.
            foreach (string item in new[] { "Off", "Basic", "Premium" }) dropdown.CreateNewItem(item, null, false);
            UnityEventTools.AddPersistentListener(dropdown.onValueChanged, changed);
        }
        foreach (string pool in new[] { "voiceTestOff", "voiceTestBasic", "voiceTestPremium" })
        {
            var clips = (List<AudioClip>)FieldValue(FieldValue(options, pool), "clips");
            // Each pool gets two one-second mono clips at 44100 Hz named after it, such as
            // voiceTestBasic1 and voiceTestBasic2. No sample data is written to them.
            for (int i = 1; i <= 2; i++) clips.Add(AudioClip.Create(pool + i, 44100, 1, 44100, false));
        }

        var roadmap = (List<RoadmapData>)FieldValue(scene.Asset<RoadmapDataAsset>(), "roadmapItems");
        // Three roadmap entries, of which the first two are marked completed.
        foreach (var (done, title, text) in new[] {
            (true, "Ground and tower", "Clearance, pushback, taxi, take-off and landing with the airport's controllers."),
            (true, "AI traffic", "Scheduled traffic parked, departing and arriving around you, talking on frequency."),
            (false, "Centre vectors", "Approach and centre vectors, direct-to and altitude changes en route.") })
            roadmap.Add(new RoadmapData { completed = done, name = title, description = text });
        var roadmapRow = (RoadmapItem)FieldValue(scene.Get<RoadmapPanel>(), "roadmapItemPrefab");
        UnityEventTools.AddPersistentListener(((Toggle)FieldValue(roadmapRow, "selectionToggle")).onValueChanged, roadmapRow.OnProductSelected);

        // PlayerInput's action events, each calling InputManager on started, performed and canceled.
        var input = scene.Get<TorriLio.InputManager>();
        // The action asset is made in memory with a General map, which holds every action, and an
        // empty RebindState map.
        var actions = ScriptableObject.CreateInstance<InputActionAsset>();
        actions.name = "Controls";
        InputActionMap general = actions.AddActionMap("General");
        actions.AddActionMap("RebindState");
        foreach (var (name, binding, handler) in new (string, string, Action<InputAction.CallbackContext>)[] {
            ("PushToTalk", "<Keyboard>/space", input.OnPushToTalk), ("ToggleBringToFront", "", input.OnToggleBringToFront),
            ("DoActionOne", "", input.OnDoActionOne), ("Tab", "<Keyboard>/tab", input.OnTabKey), ("Enter", "<Keyboard>/enter", input.OnEnterKey),
            ("Escape", "<Keyboard>/escape", input.OnEscapeKey), ("Zoom", "<Mouse>/scroll/y", input.OnMouseScrollWheelInput) })
        {
            InputAction action = general.AddAction(name, InputActionType.Button, binding);
            // The same handler gets all three phases, so InputManager sees the press, the
            // performed action and the release through one method.
            action.started += handler; action.performed += handler; action.canceled += handler;
        }
        input.PlayerInput.defaultActionMap = "General";
        input.PlayerInput.actions = actions;
        var rebinds = (List<KeyRebindElement>)FieldValue(main, "rebindElements");
        // Slots 1 to 3 become each row's bindingIndex, following the slot numbering described
        // above.
        foreach (var (name, slot) in new[] { ("PushToTalk", 1), ("ToggleBringToFront", 2), ("DoActionOne", 3) })
        {
            // Each row is a new object under the Options window, named after its action followed
            // by Rebind.
            var row = new GameObject(name + "Rebind");
            row.transform.SetParent(Window("Options").transform, false);
            var element = row.AddComponent<KeyRebindElement>();
            SetField(element, "bindingIndex", slot);
            // The reference points at the action in the General map built above, so the row
            // rebinds the same action that PlayerInput uses.
            SetField(element, "bindingAction", InputActionReference.Create(general.FindAction(name)));
            SetField(element, "bindingDisplayNameText", Child(row, "bindingDisplayNameText").gameObject.AddComponent<TMPro.TextMeshProUGUI>());
            Wire(element, row, false);
            rebinds.Add(element);
        }

        // The ATC window's auto-tune and auto-respond toggles set the settings and tell the toolbar; the
        // toolbar's set_autotune / set_autorespond (on its socket's thread) flip them.
        var toolbar = scene.Get<ToolbarServer>();
        var common = scene.Asset<CommonData>();
        // Each entry pairs a toggle field on the main interface with the setting it writes, the
        // toolbar method that reports it, and the name of the toolbar event that sets it back.
        foreach (var (name, setting, push, command) in new (string, BoolValue, UnityAction<bool>, string)[] {
            ("autoTuneToggle", common.AutoTuneRadio, toolbar.SendAutoTune, "onSetAutoTuneRadioToggle"),
            ("autoRespondToggle", common.AutoRespond, toolbar.SendAutoRespond, "onSetAutoRespondToggle") })
        {
            // toggle is declared inside the loop body, so each lambda below sets its own toggle.
            // MainThread.Post moves the change off the socket's thread because Unity objects are
            // touched from the main thread.
            var toggle = (Toggle)FieldValue(main, name);
            // A change stores the setting first and then tells the toolbar, in the order the
            // listeners are added.
            UnityEventTools.AddPersistentListener(toggle.onValueChanged, setting.SetValue);
            UnityEventTools.AddPersistentListener(toggle.onValueChanged, push);
            ((BoolEvent)FieldValue(toolbar, command)).OnEvent += on => MainThread.Post(() => toggle.isOn = on);
        }

        // The taxi map camera looks straight down, north up.
        scene.Get<TaxiMap.TaxiMapCameraController>().transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        // Its labels by normalized zoom (0 closest in): taxiway labels and gate numbers shown zoomed in, the airport's ICAO zoomed out.
        var taxiMap = scene.Get<UI.TaxiMap.TaxiMapPanel>();
        // EaseInOut(0, 1, 0.5, 0) gives full opacity at zoom 0 and none at 0.5, with flat ends. At
        // zoom 0.25 it is halfway, at 0.5 opacity.
        SetField(taxiMap, "icaoFadeCurve", AnimationCurve.EaseInOut(0f, 1f, 0.5f, 0f));
        SetField(taxiMap, "gateFadeCurve", AnimationCurve.EaseInOut(0f, 1f, 0.5f, 0f));
        // This curve runs the other way: 0 at zoom 0.5, rising to 1 at zoom 1.
        SetField(taxiMap, "airportIcaoFadeCurve", AnimationCurve.EaseInOut(0.5f, 0f, 1f, 1f));

        // The ATC window's overlays and buttons, the log's scrollbar, the editor's phrase tester, the
        // options window stopping its voice samples when it closes, and the window title.
        GameObject atc = Window(MainInterface.windowNameAtc);
        // Each listed component gets its own object, named after its type, under the given parent.
        // scene.Get(type) then fetches it for wiring.
        foreach (var (type, parent) in new[] { (typeof(ActionOverlay), atc), (typeof(MicrophoneIcon), atc), (typeof(MidAirFlightPanel), atc),
            (typeof(TuneFrequencyButton), atc), (typeof(TuneRadioAnimationCallback), atc), (typeof(TaxiMapPanelClickController), atc),
            (typeof(ScrollbarHandleMinSize), scene.Get<TransmissionLogController>().gameObject),
            (typeof(TestSpeakPhraseButton), (GameObject)FieldValue(main, "debugControls")), (typeof(InvokeEventOnDisable), Window("Options")) })
        {
            var go = new GameObject(type.Name);
            go.transform.SetParent(parent.transform, false);
            AddSceneComponent(type, go);
            Wire(scene.Get(type), go, false);
        }
        // Item index 0 is Departure and index 3 is Approach.
        foreach (string phase in new[] { "Departure", "En route", "Descent", "Approach" }) // SetFlightPhase's order
            ((CustomDropdown)FieldValue(scene.Get<MidAirFlightPanel>(), "flightPhase")).CreateNewItem(phase, null, false);
        // Closing the Options window disables this child, and its OnDisable raises
        // onStopAllVoiceSamples.
        UnityEventTools.AddPersistentListener(scene.Get<InvokeEventOnDisable>().invokeOnDisable, scene.Asset<VoidEvent>("onStopAllVoiceSamples").Invoke);
        // The title setter sits on the window manager's object and receives the window names in
        // the manager's list order. It is then told of every window change.
        var menuTitle = windows.gameObject.AddComponent<MenuTitleSetter>();
        Wire(menuTitle, windows.gameObject, false);
        ((List<string>)FieldValue(menuTitle, "windowTitles")).AddRange(windows.windows.ConvertAll(w => w.windowName));
        UnityEventTools.AddPersistentListener(windows.onWindowChange, menuTitle.OnSetWindow);
        foreach (var (name, type) in new[] { ("logFilterPilot", 0), ("logFilterTraffic", 1) })
        {
            var filter = Child(atc, name).gameObject.AddComponent<TransmissionLogFilterButton>();
            // filterType's enum type is read from the field by reflection and the int is converted
            // to it, so logFilterPilot gets the enum value 0 and logFilterTraffic the value 1.
            SetField(filter, "filterType", Enum.ToObject(typeof(TransmissionLogFilterButton).GetField("filterType", Fields).FieldType, type));
            // The BoolValue asset has the same name as the child object.
            SetField(filter, "filterSetting", Asset(typeof(BoolValue), name));
            Wire(filter, filter.gameObject, false);
        }
    }
}
