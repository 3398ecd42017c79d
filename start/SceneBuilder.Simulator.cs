public static partial class SceneBuilder
{
    // The simulator link on the main menu: the SimBrief id field's text box, the debug switch that
    // only pulls facility files (off, as a player's menu has it), and the text of the error handler's
    // dialogs (what Fly's failures show).
    static partial void ConfigureSimulator(Scene scene)
    {
        var main = scene.Get<UI.MainInterface>();
        var idInput = (Michsky.MUIP.CustomInputField)FieldValue(main, "idInput");
        idInput.inputText ??= idInput.gameObject.AddComponent<TMPro.TMP_InputField>();
        ((Michsky.MUIP.SwitchManager)FieldValue(main, "downloadFacilities")).isOn = false;
        foreach (string modal in new[] { "fatalErrorModal", "warningErrorModal" })
        {
            var window = (Michsky.MUIP.ModalWindowManager)FieldValue(scene.Get<UI.MainInterfaceErrorHandler>(), modal);
            window.windowDescription ??= window.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        }
    }
}
