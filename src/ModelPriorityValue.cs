using UnityEngine;

/// <summary>
/// Holds an ordered list of indexes into ModelMatchingPriorityService.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Data/Model Priority Value")]
public class ModelPriorityValue : ScriptableObject
{
    public delegate void ValueChangedHandler(int[] modelPriorities);

    public event ValueChangedHandler OnValueChanged;

    public enum ModelMatchingPriorityService
    {
        FSLTL,               // FSLTL
        AIG,                 // ai_generator_vmr 
        FSTraffic            // ai_traffic
    }

    // Priorities are matched left to right. The first entry is matched first; 
    // the next is used when no suitable match in the previous one was found.
    [field: SerializeField] public int[] ModelPriorities { get; private set; } = {0, 1, 2};

    /// <summary>
    /// The array is stored by reference, so later changes by the caller change this value without
    /// raising the event.
    /// </summary>
    public void SetValue(int[] modelPriorities)
    {
        ModelPriorities = modelPriorities;
        OnValueChanged?.Invoke(modelPriorities);
    }
}
