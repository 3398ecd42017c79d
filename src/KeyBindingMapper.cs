/*
 * Turns a key chosen in the UI into a numeric key code and keeps a JSON settings file in step with
 * it. The file holds the simulator port, a database path and an array of key codes.
 * SaveBindingsAndAlertMonitor and ClearBindingAndAlertMonitor read the file with
 * ReadConfigFromFile, change one slot of key_bindings, and hand the result to
 * WriteConfigAlertServer. That method rewrites the whole file and then tells the socket
 * communicator to reload bindings. UpdatePortInConfigFile goes through the same read and rewrite
 * but sends no reload notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

public static class KeyBindingMapper
{
    /// <summary>
    /// JSON shape of the settings file. Newtonsoft maps JSON keys to these property names, so
    /// renaming a property changes which key is read and written and breaks existing files.
    /// </summary>
    public class Configuration
    {
        public int sim_port { get; set; }
        /// <summary>
        /// Only carried through here: read from the file and written back unchanged on each save.
        /// </summary>
        public string database { get; set; }
        /// <summary>
        /// One decimal key code per slot, with 0 meaning unbound. Callers index into it directly,
        /// so a file whose array is shorter than the index, or has no array, makes saves and clears
        /// throw.
        /// </summary>
        public int[] key_bindings { get; set; }
    }

    /// <summary>
    /// Used whenever the file is missing, empty or holds the literal null. It gives five binding
    /// slots, so valid indexes are 0 to 4 until a file with a longer array is saved.
    /// ReadConfigFromFile does not write it to disk; it only reaches disk through a later write.
    /// </summary>
    private const string default_config = @"{""sim_port"":2356,""database"":""../../../TorriLio_v2/Assets/StreamingAssets/StreamingData/Sqlite/Flight.db"",""key_bindings"" : [0, 32, 0, 0, 0]}";

    /// <summary>
    /// Takes the last '/'-separated segment of bindingPath, lowercased, as the key name. For
    /// example "x/Space" gives "space", which maps to 32. That code is stored at
    /// key_bindings[index]. The method logs the path before checking it, so empty or rejected paths
    /// still appear in the log.
    /// </summary>
    public static void SaveBindingsAndAlertMonitor(string bindingPath, int index, ErrorEvent onDisplayError)
    {
        EventLogger.Log($"Saving binding: {bindingPath}", true);
        // Null or empty paths return silently, with no error shown and nothing written.
        if (string.IsNullOrEmpty(bindingPath))
        {
            return;
        }

        // A path with no separator is also ignored silently. Because of this check, Split below
        // always yields at least two parts.
        if (!bindingPath.Contains("/"))
        {
            return;
        }

        var keyMap = KeyBindingMapper.CreateKeyBindingMap();
        var bindingComponents = bindingPath.Split('/');
        var extractedKeyBind = bindingComponents[bindingComponents.Length - 1].ToLower();

        // An unknown key name shows the error through the callback, with both flags false, and
        // leaves the file untouched.
        if (!keyMap.ContainsKey(extractedKeyBind))
        {
            onDisplayError.Invoke($"The key {extractedKeyBind} is not supported. Please select another.", false, false);
            return;
        }

        var keyValue = keyMap[extractedKeyBind].DecimalCode;

        // The file is read again just before the change, so other slots and the port keep their
        // stored values. If nothing is stored, the defaults are used and then persisted by the
        // write below.
        var configuration = KeyBindingMapper.ReadConfigFromFile();
        // No range check: an index past the array end throws IndexOutOfRangeException before
        // anything is written.
        configuration.key_bindings[index] = keyValue;

        KeyBindingMapper.WriteConfigAlertServer(configuration);
    }

    /// <summary>
    /// Sets the slot to 0, the value the code uses for no binding, then saves and notifies the same
    /// way a binding change does. The index rules are the same as in SaveBindingsAndAlertMonitor.
    /// </summary>
    public static void ClearBindingAndAlertMonitor(int index)
    {
        var configuration = KeyBindingMapper.ReadConfigFromFile();
        configuration.key_bindings[index] = 0;

        KeyBindingMapper.WriteConfigAlertServer(configuration);
    }

    /// <summary>
    /// Always returns a Configuration built from either the file or the built-in default. Malformed
    /// JSON in the file is not caught, so JsonConvert's exception reaches the caller.
    /// </summary>
    public static Configuration ReadConfigFromFile()
    {

        // Read the JSON data from a text file
        string jsonData = null;

        // Without this check ReadAllText would throw for a missing file. Here, a missing file
        // simply leaves jsonData null, so the default is used.
        if (File.Exists(Constants.serverConfigFilePath))
        {
            jsonData = File.ReadAllText(Constants.serverConfigFilePath);
        }

        // Check if the data has loaded and if not, use the default
        if (string.IsNullOrEmpty(jsonData) || jsonData == "null")
        {
            // A file holding just null is swapped for the default because deserializing that text
            // returns null, and every caller dereferences the result.
            jsonData = default_config;
        }

        // Deserialize the JSON data into a class
        return JsonConvert.DeserializeObject<Configuration>(jsonData);
    }

    /// <summary>
    /// Writes only when the port really changes, so calling it with the stored port does no file
    /// I/O. If the file was missing, this write creates it with the default bindings and the new
    /// port. It never calls SendKeyBindReload.
    /// </summary>
    public static void UpdatePortInConfigFile(int port)
    {
        var configuration = KeyBindingMapper.ReadConfigFromFile();

        // Example: stored port 2356 and argument 2356 skip the write, while 2400 rewrites the file
        // with sim_port 2400.
        if (configuration.sim_port != port)
        {
            EventLogger.Log($"Updating the config file with the new port setting {port}");
            configuration.sim_port = port;
            string json = JsonConvert.SerializeObject(configuration);
            System.IO.File.WriteAllText(Constants.serverConfigFilePath, json);
        }
    }
    /// <summary>
    /// The file is written before the notice is sent, so whatever reloads the bindings after the
    /// notice reads the new values. If the socket is not connected, SendKeyBindReload only sets a
    /// pending flag, and StartPolling sends the notice later.
    /// </summary>
    public static void WriteConfigAlertServer(Configuration configuration)
    {
        string json = JsonConvert.SerializeObject(configuration);
        System.IO.File.WriteAllText(Constants.serverConfigFilePath, json);

        // Goes through the communicator's static main instance, so that instance must exist before
        // any save or clear. Otherwise the file is written and this line fails.
        ServerUtilitiesCommunicator.main.SendKeyBindReload();
    }

    /// <summary>
    /// Pairs a Windows virtual-key name with its decimal code. Within this file only DecimalCode is
    /// read.
    /// </summary>
    public class VkKey
    {
        public string VkCode { get; set; }

        public int DecimalCode { get; set; }
    }

    /// <summary>
    /// Builds a fresh dictionary on every call. Keys are lowercase to match the ToLower in
    /// SaveBindingsAndAlertMonitor. Dictionary.Add throws on a repeated key, so each new entry
    /// needs a name not already used.
    /// </summary>
    private static Dictionary<string, VkKey> CreateKeyBindingMap()
    {
        var vkKeyDictionary = new Dictionary<string, VkKey>();

        vkKeyDictionary.Add("backspace", new VkKey { VkCode = "VK_BACK", DecimalCode = 8 });
        vkKeyDictionary.Add("tab", new VkKey { VkCode = "VK_TAB", DecimalCode = 9 });
        vkKeyDictionary.Add("enter", new VkKey { VkCode = "VK_RETURN", DecimalCode = 13 });
        // The left and right alt entries share code 18, so a stored 18 cannot tell which alt key
        // was chosen.
        vkKeyDictionary.Add("leftalt", new VkKey { VkCode = "VK_MENU", DecimalCode = 18 });
        vkKeyDictionary.Add("rightalt", new VkKey { VkCode = "VK_MENU", DecimalCode = 18 });
        vkKeyDictionary.Add("pause", new VkKey { VkCode = "VK_PAUSE", DecimalCode = 19 });
        vkKeyDictionary.Add("capslock", new VkKey { VkCode = "VK_CAPITAL", DecimalCode = 20 });
        vkKeyDictionary.Add("escape", new VkKey { VkCode = "VK_ESCAPE", DecimalCode = 27 });
        vkKeyDictionary.Add("space", new VkKey { VkCode = "VK_SPACE", DecimalCode = 32 });
        vkKeyDictionary.Add("pageup", new VkKey { VkCode = "VK_PRIOR", DecimalCode = 33 });
        vkKeyDictionary.Add("pagedown", new VkKey { VkCode = "VK_NEXT", DecimalCode = 34 });
        vkKeyDictionary.Add("end", new VkKey { VkCode = "VK_END", DecimalCode = 35 });
        vkKeyDictionary.Add("home", new VkKey { VkCode = "VK_HOME", DecimalCode = 36 });
        vkKeyDictionary.Add("leftarrow", new VkKey { VkCode = "VK_LEFT", DecimalCode = 37 });
        vkKeyDictionary.Add("uparrow", new VkKey { VkCode = "VK_UP", DecimalCode = 38 });
        vkKeyDictionary.Add("rightarrow", new VkKey { VkCode = "VK_RIGHT", DecimalCode = 39 });
        vkKeyDictionary.Add("downarrow", new VkKey { VkCode = "VK_DOWN", DecimalCode = 40 });
        vkKeyDictionary.Add("printscreen", new VkKey { VkCode = "VK_SNAPSHOT", DecimalCode = 44 });
        vkKeyDictionary.Add("insert", new VkKey { VkCode = "VK_INSERT", DecimalCode = 45 });
        vkKeyDictionary.Add("delete", new VkKey { VkCode = "VK_DELETE", DecimalCode = 46 });
        vkKeyDictionary.Add("help", new VkKey { VkCode = "VK_HELP", DecimalCode = 47 });
        // The left and right meta entries get separate codes, 91 and 92.
        vkKeyDictionary.Add("leftmeta", new VkKey { VkCode = "VK_LWIN", DecimalCode = 91 });
        vkKeyDictionary.Add("rightmeta", new VkKey { VkCode = "VK_RWIN", DecimalCode = 92 });
        // Numpad digits use codes 96 to 105, separate from the top-row digits below, which use 48
        // to 57.
        vkKeyDictionary.Add("numpad0", new VkKey { VkCode = "VK_NUMPAD0", DecimalCode = 96 });
        vkKeyDictionary.Add("numpad1", new VkKey { VkCode = "VK_NUMPAD1", DecimalCode = 97 });
        vkKeyDictionary.Add("numpad2", new VkKey { VkCode = "VK_NUMPAD2", DecimalCode = 98 });
        vkKeyDictionary.Add("numpad3", new VkKey { VkCode = "VK_NUMPAD3", DecimalCode = 99 });
        vkKeyDictionary.Add("numpad4", new VkKey { VkCode = "VK_NUMPAD4", DecimalCode = 100 });
        vkKeyDictionary.Add("numpad5", new VkKey { VkCode = "VK_NUMPAD5", DecimalCode = 101 });
        vkKeyDictionary.Add("numpad6", new VkKey { VkCode = "VK_NUMPAD6", DecimalCode = 102 });
        vkKeyDictionary.Add("numpad7", new VkKey { VkCode = "VK_NUMPAD7", DecimalCode = 103 });
        vkKeyDictionary.Add("numpad8", new VkKey { VkCode = "VK_NUMPAD8", DecimalCode = 104 });
        vkKeyDictionary.Add("numpad9", new VkKey { VkCode = "VK_NUMPAD9", DecimalCode = 105 });
        // Top-row digit names are the bare characters, so a path ending in "5" resolves to 53.
        vkKeyDictionary.Add("0", new VkKey { VkCode = "VK_0", DecimalCode = 48 });
        vkKeyDictionary.Add("1", new VkKey { VkCode = "VK_1", DecimalCode = 49 });
        vkKeyDictionary.Add("2", new VkKey { VkCode = "VK_2", DecimalCode = 50 });
        vkKeyDictionary.Add("3", new VkKey { VkCode = "VK_3", DecimalCode = 51 });
        vkKeyDictionary.Add("4", new VkKey { VkCode = "VK_4", DecimalCode = 52 });
        vkKeyDictionary.Add("5", new VkKey { VkCode = "VK_5", DecimalCode = 53 });
        vkKeyDictionary.Add("6", new VkKey { VkCode = "VK_6", DecimalCode = 54 });
        vkKeyDictionary.Add("7", new VkKey { VkCode = "VK_7", DecimalCode = 55 });
        vkKeyDictionary.Add("8", new VkKey { VkCode = "VK_8", DecimalCode = 56 });
        vkKeyDictionary.Add("9", new VkKey { VkCode = "VK_9", DecimalCode = 57 });
        vkKeyDictionary.Add("numpadmultiply", new VkKey { VkCode = "VK_MULTIPLY", DecimalCode = 106 });
        vkKeyDictionary.Add("numpadplus", new VkKey { VkCode = "VK_ADD", DecimalCode = 107 });
        vkKeyDictionary.Add("numpadminus", new VkKey { VkCode = "VK_SUBTRACT", DecimalCode = 109 });
        vkKeyDictionary.Add("numpadperiod", new VkKey { VkCode = "VK_DECIMAL", DecimalCode = 110 });
        vkKeyDictionary.Add("numpaddivide", new VkKey { VkCode = "VK_DIVIDE", DecimalCode = 111 });
        vkKeyDictionary.Add("f1", new VkKey { VkCode = "VK_F1", DecimalCode = 112 });
        vkKeyDictionary.Add("f2", new VkKey { VkCode = "VK_F2", DecimalCode = 113 });
        vkKeyDictionary.Add("f3", new VkKey { VkCode = "VK_F3", DecimalCode = 114 });
        vkKeyDictionary.Add("f4", new VkKey { VkCode = "VK_F4", DecimalCode = 115 });
        vkKeyDictionary.Add("f5", new VkKey { VkCode = "VK_F5", DecimalCode = 116 });
        vkKeyDictionary.Add("f6", new VkKey { VkCode = "VK_F6", DecimalCode = 117 });
        vkKeyDictionary.Add("f7", new VkKey { VkCode = "VK_F7", DecimalCode = 118 });
        vkKeyDictionary.Add("f8", new VkKey { VkCode = "VK_F8", DecimalCode = 119 });
        vkKeyDictionary.Add("f9", new VkKey { VkCode = "VK_F9", DecimalCode = 120 });
        vkKeyDictionary.Add("f10", new VkKey { VkCode = "VK_F10", DecimalCode = 121 });
        vkKeyDictionary.Add("f11", new VkKey { VkCode = "VK_F11", DecimalCode = 122 });
        vkKeyDictionary.Add("f12", new VkKey { VkCode = "VK_F12", DecimalCode = 123 });
        vkKeyDictionary.Add("numlock", new VkKey { VkCode = "VK_NUMLOCK", DecimalCode = 144 });
        vkKeyDictionary.Add("scrolllock", new VkKey { VkCode = "VK_SCROLL", DecimalCode = 145 });
        // The left and right shift and ctrl keys each get their own code here, 160 to 163, unlike
        // the shared alt code.
        vkKeyDictionary.Add("leftshift", new VkKey { VkCode = "VK_LSHIFT", DecimalCode = 160 });
        vkKeyDictionary.Add("rightshift", new VkKey { VkCode = "VK_RSHIFT", DecimalCode = 161 });
        vkKeyDictionary.Add("leftctrl", new VkKey { VkCode = "VK_LCONTROL", DecimalCode = 162 });
        vkKeyDictionary.Add("rightctrl", new VkKey { VkCode = "VK_RCONTROL", DecimalCode = 163 });
        vkKeyDictionary.Add("semicolon", new VkKey { VkCode = "VK_OEM_1", DecimalCode = 186 });
        vkKeyDictionary.Add("equals", new VkKey { VkCode = "VK_OEM_PLUS", DecimalCode = 187 });
        vkKeyDictionary.Add("comma", new VkKey { VkCode = "VK_OEM_COMMA", DecimalCode = 188 });
        vkKeyDictionary.Add("minus", new VkKey { VkCode = "VK_OEM_MINUS", DecimalCode = 189 });
        vkKeyDictionary.Add("period", new VkKey { VkCode = "VK_OEM_PERIOD", DecimalCode = 190 });
        vkKeyDictionary.Add("slash", new VkKey { VkCode = "VK_OEM_2", DecimalCode = 191 });
        vkKeyDictionary.Add("backquote", new VkKey { VkCode = "VK_OEM_3", DecimalCode = 192 });
        vkKeyDictionary.Add("leftbracket", new VkKey { VkCode = "VK_OEM_4", DecimalCode = 219 });
        vkKeyDictionary.Add("backslash", new VkKey { VkCode = "VK_OEM_5", DecimalCode = 220 });
        vkKeyDictionary.Add("rightbracket", new VkKey { VkCode = "VK_OEM_6", DecimalCode = 221 });
        vkKeyDictionary.Add("quote", new VkKey { VkCode = "VK_OEM_7", DecimalCode = 222 });
        // Letter codes run from 65 for "a" to 90 for "z", the uppercase ASCII values, even though
        // the keys are lowercase.
        vkKeyDictionary.Add("a", new VkKey { VkCode = "VK_A", DecimalCode = 65 });
        vkKeyDictionary.Add("b", new VkKey { VkCode = "VK_B", DecimalCode = 66 });
        vkKeyDictionary.Add("c", new VkKey { VkCode = "VK_C", DecimalCode = 67 });
        vkKeyDictionary.Add("d", new VkKey { VkCode = "VK_D", DecimalCode = 68 });
        vkKeyDictionary.Add("e", new VkKey { VkCode = "VK_E", DecimalCode = 69 });
        vkKeyDictionary.Add("f", new VkKey { VkCode = "VK_F", DecimalCode = 70 });
        vkKeyDictionary.Add("g", new VkKey { VkCode = "VK_G", DecimalCode = 71 });
        vkKeyDictionary.Add("h", new VkKey { VkCode = "VK_H", DecimalCode = 72 });
        vkKeyDictionary.Add("i", new VkKey { VkCode = "VK_I", DecimalCode = 73 });
        vkKeyDictionary.Add("j", new VkKey { VkCode = "VK_J", DecimalCode = 74 });
        vkKeyDictionary.Add("k", new VkKey { VkCode = "VK_K", DecimalCode = 75 });
        vkKeyDictionary.Add("l", new VkKey { VkCode = "VK_L", DecimalCode = 76 });
        vkKeyDictionary.Add("m", new VkKey { VkCode = "VK_M", DecimalCode = 77 });
        vkKeyDictionary.Add("n", new VkKey { VkCode = "VK_N", DecimalCode = 78 });
        vkKeyDictionary.Add("o", new VkKey { VkCode = "VK_O", DecimalCode = 79 });
        vkKeyDictionary.Add("p", new VkKey { VkCode = "VK_P", DecimalCode = 80 });
        vkKeyDictionary.Add("q", new VkKey { VkCode = "VK_Q", DecimalCode = 81 });
        vkKeyDictionary.Add("r", new VkKey { VkCode = "VK_R", DecimalCode = 82 });
        vkKeyDictionary.Add("s", new VkKey { VkCode = "VK_S", DecimalCode = 83 });
        vkKeyDictionary.Add("t", new VkKey { VkCode = "VK_T", DecimalCode = 84 });
        vkKeyDictionary.Add("u", new VkKey { VkCode = "VK_U", DecimalCode = 85 });
        vkKeyDictionary.Add("v", new VkKey { VkCode = "VK_V", DecimalCode = 86 });
        vkKeyDictionary.Add("w", new VkKey { VkCode = "VK_W", DecimalCode = 87 });
        vkKeyDictionary.Add("x", new VkKey { VkCode = "VK_X", DecimalCode = 88 });
        vkKeyDictionary.Add("y", new VkKey { VkCode = "VK_Y", DecimalCode = 89 });
        vkKeyDictionary.Add("z", new VkKey { VkCode = "AVK_Z", DecimalCode = 90 });
        return vkKeyDictionary;
    }
}
