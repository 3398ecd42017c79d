/*
 * Builds the whole scene in code rather than loading one. Build puts each SceneTypes entry on its
 * own GameObject under an inactive root, and puts the window manager and one child per Windows
 * entry on MainInterface's object. It then fills every component's empty serialized fields by
 * reflection and finally applies the Configure values. Wire chooses each field's value from its
 * type and key name: Asset for ScriptableObjects, Prefab for fields ending in Prefab, Child for
 * per-field objects. It recurses into whatever it creates. The static scene, mixer and building
 * set are shared by these helpers, so Build must run before any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The scene the Unity editor held, built in code: the manager objects and their components, the
/// ScriptableObject assets and the prefabs that code instantiates. Serialized fields are set by
/// convention: an asset field gets the one shared asset of its type (event and value assets: one per
/// field name), a component field the scene's component of that type, a widget or GameObject field a
/// child object named after the field. The exceptions are listed below.
/// </summary>
public sealed class Scene
{
    /// <summary>
    /// Set once by SceneBuilder.Build. Find walks from it, so calling Find before Build fails on
    /// the null Root.
    /// </summary>
    public GameObject Root { get; internal set; }
    /// <summary>
    /// Keyed by the exact type passed to AddSceneComponent, so there is one component per type;
    /// registering a type again replaces the earlier entry.
    /// </summary>
    internal readonly Dictionary<Type, Component> components = new Dictionary<Type, Component>();
    /// <summary>
    /// Keyed by the type's full name, plus ":" and the key name for event and value assets, as
    /// SceneBuilder.Asset builds the key.
    /// </summary>
    internal readonly Dictionary<string, ScriptableObject> assets = new Dictionary<string, ScriptableObject>();
    /// <summary>
    /// Keyed by field key name. The "Prefabs" entry is the inactive holder that every prefab is
    /// parented to.
    /// </summary>
    internal readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    public T Get<T>() where T : Component => (T)Get(typeof(T));
    /// <summary>
    /// Tries the exact type first, then the first registered component assignable to it, so asking
    /// for a base class or interface finds a subclass. With several matches, the winner depends on
    /// Dictionary enumeration order; with none, the result is null.
    /// </summary>
    public Component Get(Type type) =>
        components.TryGetValue(type, out Component c) ? c : components.Values.FirstOrDefault(type.IsInstanceOfType);
    /// <summary>
    /// With a field name, matches the asset's name against KeyName(fieldName), which is how Asset
    /// names event and value assets only. Other assets are named after their type, so pass null for
    /// them: Asset&lt;VersionMasterAsset&gt;() returns the single VersionMasterAsset.
    /// </summary>
    public T Asset<T>(string fieldName = null) where T : ScriptableObject =>
        (T)assets.Values.FirstOrDefault(a => a is T && (fieldName == null || a.name == SceneBuilder.KeyName(fieldName)));

    /// <summary>The scene object so named (a GameObject name, else a component type name), inactive ones included.</summary>
    public GameObject Find(string name)
    {
        // Object names win over component type names: the whole tree is walked first, keeping the
        // first match in depth-first order, and only then are registered component types checked.
        GameObject byName = null;
        Walk(Root.transform, t => { if (byName == null && t.gameObject.name == name) byName = t.gameObject; });
        return byName ?? components.Values.FirstOrDefault(c => c.GetType().Name == name)?.gameObject;
    }

    private static void Walk(Transform t, Action<Transform> visit)
    {
        // Pre-order and depth-first. Enumerating a Transform yields its direct children, inactive
        // ones included.
        visit(t);
        foreach (Transform child in t) Walk(child, visit);
    }
}

public static partial class SceneBuilder
{
    /// <summary>MonoBehaviours the scene held, each on its own object (window panels on their window).</summary>
    public static readonly Type[] SceneTypes =
    {
        typeof(UI.MainInterface), typeof(UI.MainInterfaceErrorHandler),
        typeof(SimConnectServerCommunicator), typeof(ServerUtilitiesCommunicator), typeof(ToolbarServer),
        typeof(UI.RemoteServerConnectionManager), typeof(TorriLio.InputManager), typeof(FlightPlanningUtilities),
        typeof(FlightSplineDB), typeof(SpeechEngine.SpeechRecognitionEngine), typeof(SpeechEngine.SpeechGenerator),
        typeof(Speech.SpeechStateHandler), typeof(AudioManager), typeof(AirportLoader), typeof(ObjectLoader),
        typeof(MetarDownloader), typeof(FrequencyManagement.FrequencyManager),
        typeof(ControllerVoices.ControllerCharacterManager), typeof(AccentLookup),
        typeof(TrafficAI.TrafficDataFeeder), typeof(TrafficAI.AIAircraftManager), typeof(TrafficAI.AIAircraftSpawner),
        typeof(TrafficAI.TrafficModelManager), typeof(TrafficAI.SimInjector), typeof(AIAircraftSequencer),
        typeof(TorriLio.VectorPathGenerator), typeof(UI.TransmissionLogController), typeof(UI.OptionsWindowManager),
        typeof(UI.TaxiMap.TaxiMapPanel), typeof(TaxiMap.TaxiMapCameraController),
        typeof(UI.StorePanel), // beside its window: its purchase runs while the waiting window shows
    };

    /// <summary>Window order of the main window manager (MainInterface.OnWindowOpenEvent) and the panel on each.</summary>
    public static readonly (string name, Type panel)[] Windows =
    {
        (UI.MainInterface.windowUpdater, typeof(UI.UpdaterPanel)),
        (UI.MainInterface.windowDisclaimer, typeof(UI.DisclaimerPanel)),
        (UI.MainInterface.windowTermsOfUse, null),
        (UI.MainInterface.windowPrivacyPolicy, null),
        (UI.MainInterface.windowNameLogin, typeof(UI.LoginPanel)),
        (UI.MainInterface.windowNameRegister, typeof(UI.RegisterPanel)),
        (UI.MainInterface.windowNameMainMenu, null),
        ("Options", null),
        (UI.MainInterface.windowAccount, typeof(UI.AccountManagementPanel)),
        (UI.MainInterface.windowNameStore, null),
        ("Roadmap", typeof(UI.RoadmapPanel)),
        (UI.MainInterface.windowNameLoading, null),
        (UI.MainInterface.windowNameAtc, null),
        (UI.MainInterface.windowNameWaitPurchase, null),
        (UI.MainInterface.windowNameWaitSimConnection, null),
        (UI.MainInterface.windowMicrophoneTest, typeof(UI.MicrophoneTest)),
    };

    /// <summary>Event assets that the scene hands to fields of other names.</summary>
    private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
    {
        ["onLoadDebugObjects"] = "onLoadObjects",
        ["onRestoreAllDefaults"] = "restoreAllDefaults", ["onDisplayError"] = "onDisplayFatalError",
        ["activeTrafficGroundDensitySetting"] = "trafficParkedDensitySetting", ["activeTrafficDepartureDensitySetting"] = "trafficDeparturesDensitySetting",
        ["activeTrafficArrivalDensitySetting"] = "trafficArrivalsDensitySetting", ["activeTrafficEnrouteDensitySetting"] = "trafficEnrouteDensitySetting",
        ["modelPriorityValue"] = "modelPrioritySetting", ["useComplexAccents"] = "useComplexBasicAccents", ["onPushToTalkButton"] = "onPushToTalk",
    };

    /// <summary>
    /// Shared by every helper below and set by Build, so Asset, Wire and Prefab must not run before
    /// Build.
    /// </summary>
    private static Scene scene;
    /// <summary>
    /// Component types whose instance is being created and wired right now. A field of such a type
    /// never gets a new instance, which stops a component that refers to its own type, directly or
    /// through its parts, from recursing forever.
    /// </summary>
    private static readonly HashSet<Type> building = new HashSet<Type>();
    /// <summary>
    /// The single AudioMixer given to every AudioMixer field. Snapshot fields get
    /// mixer.FindSnapshot of their key name.
    /// </summary>
    private static UnityEngine.Audio.AudioMixer mixer;
    /// <summary>
    /// DeclaredOnly, so each class level is searched separately while the callers walk BaseType
    /// themselves. This also reaches private fields of base classes, which a lookup on the derived
    /// type alone would not return.
    /// </summary>
    private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>Builds the scene and activates it (Awake and OnEnable run; Start runs on the first frame).</summary>
    public static Scene Build()
    {
        PlayerLoop.Install();
        scene = new Scene { Root = new GameObject("Scene") };
        mixer = new UnityEngine.Audio.AudioMixer { name = "MasterMixer" };
        // The root stays inactive while everything is added and wired, so no Awake or OnEnable
        // runs on a half-wired component. Activating it at the end runs them all at once.
        scene.Root.SetActive(false);
        var prefabHolder = new GameObject("Prefabs");
        // The holder stays inactive even once the root is activated, so templates parented here
        // never run.
        prefabHolder.SetActive(false);
        prefabHolder.transform.SetParent(scene.Root.transform);

        // Each scene type gets its own object named after the type; AddSceneComponent parents it
        // under the root.
        foreach (Type type in SceneTypes) AddSceneComponent(type, new GameObject(type.Name));
        // Needs MainInterface to be registered by the loop above.
        var windowManager = scene.Get<UI.MainInterface>().gameObject.AddComponent<Michsky.MUIP.WindowManager>();
        foreach (var (name, panel) in Windows)
        {
            var window = new GameObject(name);
            window.transform.SetParent(windowManager.transform);
            // A panel is registered like a scene type but on its window object, so
            // Get<UI.LoginPanel>() returns the component on the LoginPanel window.
            if (panel != null) AddSceneComponent(panel, window);
            windowManager.windows.Add(new Michsky.MUIP.WindowManager.WindowItem { windowName = name, windowObject = window });
        }
        // Registered before wiring, because Prefab looks up this key and Wire in the next step is
        // the first code to create prefabs.
        scene.prefabs["Prefabs"] = prefabHolder;

        // Set before wiring because Wire skips fields that already hold an object. Without this,
        // the engine-type branch would put a second WindowManager on a child named "windowManger".
        SetField(scene.Get<UI.MainInterface>(), "windowManger", windowManager);
        // The false argument marks these as scene objects: component fields not found in the scene
        // get a child named after the field, not the owner itself.
        foreach (Component c in scene.components.Values.ToList()) Wire(c, c.gameObject, false);
        windowManager.onWindowChange.AddListener(scene.Get<UI.MainInterface>().OnWindowOpenEvent);

        // Runs while the root is still inactive, so the values are in place before Awake.
        Configure();
        scene.Root.SetActive(true);
        return scene;
    }

    // Each area's inspector values live in a file of its own (SceneBuilder.<Area>.cs).
    static partial void ConfigureSimulator(Scene scene);
    static partial void ConfigureServices(Scene scene);
    static partial void ConfigureSpeech(Scene scene);
    static partial void ConfigureAirports(Scene scene);
    static partial void ConfigureRadio(Scene scene);
    static partial void ConfigureTraffic(Scene scene);
    static partial void ConfigureInterface(Scene scene);
    static partial void ConfigureDebug(Scene scene);

    /// <summary>The inspector values that the convention above can't know.</summary>
    private static void Configure()
    {
        // The areas run in this fixed order, so a later area overwrites any value an earlier one
        // set.
        ConfigureSimulator(scene);
        ConfigureServices(scene);
        ConfigureSpeech(scene);
        ConfigureAirports(scene);
        ConfigureRadio(scene);
        ConfigureTraffic(scene);
        ConfigureInterface(scene);
        ConfigureDebug(scene);

        // Asset<VersionMasterAsset>() with no field name returns the single shared asset. These
        // lines run after every area method, so their values win.
        var version = scene.Asset<VersionMasterAsset>().BuildVersion;
        version.Version = "1.0.0";
        version.VersionClass = "release";
        version.EnableTraffic = true;

        var options = scene.Get<UI.OptionsWindowManager>();
        // Reads the Slider objects that Wire created as children. The cast throws if a field holds
        // anything other than a Slider.
        foreach (string slider in new[] { "parkedDensitySlider", "departuresDensitySlider", "arrivalsDensitySlider", "enrouteDensitySlider" })
            ((UnityEngine.UI.Slider)FieldValue(options, slider)).maxValue = 10f;
        ((UnityEngine.UI.Slider)FieldValue(options, "voiceVolumeSlider")).maxValue = 100f;
        // Wire created this list empty (List<> fields that are null get a new instance), so the
        // loop below fills it.
        var groups = (List<UI.ModelMatchingPriorityGroup>)FieldValue(options, "modelMatchingPriorityGroups");
        for (int i = 0; i < 3; i++)
        {
            // Child reuses an existing child of that name. i runs 0, 1, 2, giving three groups
            // added to the list in index order.
            var group = Child(options.gameObject, "modelMatchingPriorityGroup" + i).gameObject.AddComponent<UI.ModelMatchingPriorityGroup>();
            Wire(group, group.gameObject, false);
            SetField(group, "priorityIndex", i);
            groups.Add(group);
        }
    }

    /// <summary>
    /// Walks from the runtime type up through each base type, trying the plain name and then the
    /// name &lt;field&gt;k__BackingField of an auto-property, so a property name works too. Throws
    /// MissingFieldException when no level declares it.
    /// </summary>
    public static object FieldValue(object target, string field)
    {
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, Fields) ?? t.GetField($"<{field}>k__BackingField", Fields);
            if (f != null) return f.GetValue(target);
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }

    private static void AddSceneComponent(Type type, GameObject go)
    {
        // Objects that already have a parent, such as window panels, keep it; only top-level
        // objects go under the root.
        if (go.transform.parent == null) go.transform.SetParent(scene.Root.transform);
        // GetComponent is tried first, so a type already on the object is not added twice.
        scene.components[type] = go.GetComponent(type) ?? go.AddComponent(type);
    }

    internal static string KeyName(string fieldName)
    {
        // Example: "<OnPushToTalkButton>k__BackingField" gives end 19, so Substring(1, 18) is
        // "OnPushToTalkButton". That becomes "onPushToTalkButton" and then the alias
        // "onPushToTalk". A plain field name has no match (-1) and is used whole.
        int end = fieldName.IndexOf(">k__BackingField", StringComparison.Ordinal);
        string name = end > 0 ? fieldName.Substring(1, end - 1) : fieldName;
        // Lower-casing the first letter lets a property and a field of the same word share one
        // key. An empty name throws here.
        name = char.ToLowerInvariant(name[0]) + name.Substring(1);
        return Aliases.TryGetValue(name, out string alias) ? alias : name;
    }

    /// <summary>
    /// Judged by the type name alone: any type whose name ends in Event or Value gets one asset per
    /// field name.
    /// </summary>
    private static bool IsEventOrValue(Type t) => t.Name.EndsWith("Event") || t.Name.EndsWith("Value");

    /// <summary>The shared asset for a field: one per type, event and value assets one per field name.</summary>
    public static ScriptableObject Asset(Type type, string fieldName)
    {
        // Example: two fields onSave and onLoad of one event type get the keys <FullName>:onSave
        // and <FullName>:onLoad, so two assets. Two fields of any other asset type share the key
        // <FullName>, so one asset.
        string key = IsEventOrValue(type) ? type.FullName + ":" + KeyName(fieldName) : type.FullName;
        if (scene.assets.TryGetValue(key, out ScriptableObject asset)) return asset;
        asset = (ScriptableObject)Object.CreateUninitialised(type);
        asset.name = IsEventOrValue(type) ? KeyName(fieldName) : type.Name;
        // Cached before Wire, so a field of the asset that leads back to the same key gets this
        // instance instead of recursing.
        scene.assets[key] = asset;
        // A null owner means the asset gets only other assets, arrays, lists, engine values and
        // nested serializable classes, never scene objects or prefabs.
        Wire(asset, null, false);
        asset.Create();
        return asset;
    }

    private static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        // Stops at MonoBehaviour, ScriptableObject or object, so engine base-class fields are
        // never touched. Yields public and [SerializeField] fields that are neither readonly nor
        // [NonSerialized], derived levels before base levels.
        for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(Fields))
                if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                    yield return f;
    }

    /// <summary>
    /// A plain [Serializable] class with a parameterless constructor of any visibility. Strings,
    /// delegates, collections and engine objects are excluded; only these classes are created in
    /// place by Wire.
    /// </summary>
    private static bool IsSerializableClass(Type t) =>
        t.IsClass && !typeof(Object).IsAssignableFrom(t) && t != typeof(string) && !typeof(Delegate).IsAssignableFrom(t)
        && !typeof(System.Collections.IEnumerable).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false)
        && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;

    /// <summary>
    /// Types from UnityEngine's assembly or the window manager's assembly get fresh instances and
    /// are never wired recursively.
    /// </summary>
    private static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly || t.Assembly == typeof(Michsky.MUIP.WindowManager).Assembly;

    /// <summary>Sets the serialized reference fields of a component or asset that are still empty.</summary>
    private static void Wire(object target, GameObject owner, bool prefab, int depth = 0)
    {
        // The first branch that matches a field wins. For example, a ScriptableObject-typed field
        // whose name ends in Prefab becomes a shared asset, never a prefab.
        foreach (FieldInfo f in SerializedFields(target.GetType()))
        {
            object current = f.GetValue(target);
            // Fields that already hold a live Object are left alone, which is what lets SetField
            // before Wire take precedence. UnityEngine.Object's overloaded != makes a destroyed
            // object count as empty.
            if (current is Object existing && existing != null) continue;
            Type t = f.FieldType;
            object value = null;
            string name = KeyName(f.Name);
            // The depth limit of 5 stops self-nesting serializable classes. Past it no branch
            // below applies and the field keeps its value.
            if (IsSerializableClass(t) && depth < 5)
            {
                // Unity's serializer creates every serializable class field and fills its own fields.
                value = current ?? Activator.CreateInstance(t, true);
                // Under an owner, a nested class gets a child named after the field, so its own
                // widget fields land beneath that child. A field "settings" gets child "settings",
                // which holds the class's objects.
                if (!IsEngineType(t) && owner != null) Wire(value, Child(owner, name).gameObject, prefab, depth + 1);
                else if (!IsEngineType(t)) Wire(value, null, prefab, depth + 1);
            }
            else if (current == null && (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                value = t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : Activator.CreateInstance(t);
            else if (t == typeof(Texture2D))
                value = new Texture2D(360, 180);
            else if (t == typeof(Sprite) || t == typeof(Material))
                value = Activator.CreateInstance(t);
            else if (t == typeof(UnityEngine.Audio.AudioMixer))
                value = mixer;
            else if (t == typeof(UnityEngine.Audio.AudioMixerSnapshot))
                value = mixer.FindSnapshot(name);
            else if (t == typeof(AudioClip))
                value = AudioClip.Create(name, 4410, 1, 44100, false);
            else if (typeof(ScriptableObject).IsAssignableFrom(t) && !t.IsAbstract)
                value = Asset(t, f.Name);
            else if (owner == null)
                continue;
            else if (name.EndsWith("Prefab") && (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t)))
                value = Prefab(t, name);
            else if (t == typeof(GameObject))
                value = Child(owner, name).gameObject;
            else if (t == typeof(Transform) || t == typeof(RectTransform))
                value = t == typeof(RectTransform) ? Child(owner, name).gameObject.AddComponent<RectTransform>() : Child(owner, name);
            else if (typeof(Component).IsAssignableFrom(t) && !t.IsAbstract)
            {
                // Scene components come first, so a field typed as a SceneTypes entry always
                // points at the single scene instance.
                Component c = scene.Get(t);
                // An engine component not in the scene is put on a child named after the field,
                // with its own fields left unwired.
                if (c == null && IsEngineType(t))
                    c = Child(owner, name).gameObject.AddComponent(t);
                else if (c == null && prefab && building.Contains(t))
                    c = owner.GetComponent(t); // a prefab's part naming the prefab's own root component
                else if (c == null && !building.Contains(t))
                {
                    // Inside a prefab the component joins the prefab root itself; in the scene it
                    // gets a child named after the field.
                    GameObject host = prefab ? owner : Child(owner, name).gameObject;
                    c = host.GetComponent(t);
                    if (c == null)
                    {
                        // The type is marked for the whole nested Wire, so references back to it
                        // inside this component's parts don't create another one.
                        building.Add(t);
                        c = host.AddComponent(t);
                        Wire(c, host, prefab);
                        building.Remove(t);
                    }
                }
                value = c;
            }
            // A null value means no rule applied, and the field keeps what it had.
            if (value != null) f.SetValue(target, value);
        }
    }

    private static Transform Child(GameObject owner, string name)
    {
        // Transform.Find matches a direct child by name, so repeated calls for one field name
        // return the same object.
        Transform existing = owner.transform.Find(name);
        if (existing != null) return existing;
        var go = new GameObject(name);
        go.transform.SetParent(owner.transform, false);
        return go.transform;
    }

    /// <summary>A prefab: an inactive object holding the component the field names, with its own parts.</summary>
    private static object Prefab(Type type, string name)
    {
        // One prefab per key name. The first field that names it decides its component type; a
        // later field of another type with the same name gets GetComponent of that type, which may
        // be null.
        if (!scene.prefabs.TryGetValue(name, out GameObject go))
        {
            go = new GameObject(name);
            // Parented under the inactive holder, so the template itself never runs.
            go.transform.SetParent(scene.prefabs["Prefabs"].transform, false);
            scene.prefabs[name] = go;
            if (type != typeof(GameObject))
            {
                building.Add(type);
                Component c = go.AddComponent(type);
                // Wired with prefab set to true, so its component fields go onto the prefab root
                // rather than onto new children.
                Wire(c, go, true);
                building.Remove(type);
            }
        }
        return type == typeof(GameObject) ? (object)go : go.GetComponent(type);
    }

    /// <summary>Sets a serialized field by name (the inspector's part), for the exceptions.</summary>
    public static void SetField(object target, string field, object value)
    {
        // Uses the same lookup as FieldValue. FieldInfo.SetValue throws ArgumentException when the
        // value does not fit the field's type.
        for (Type t = target.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, Fields) ?? t.GetField($"<{field}>k__BackingField", Fields);
            if (f != null) { f.SetValue(target, value); return; }
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
