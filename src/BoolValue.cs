/*
 * Shared bool setting kept as an asset. SetValue stores the value and then raises OnValueChanged
 * on every call, even when the value is unchanged.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Bool Value")]
public class BoolValue : ScriptableObject
{
    public delegate void ValueChangedHandler(bool value);

    public event ValueChangedHandler OnValueChanged;

    [field: SerializeField] public bool Value { get; private set; }
    
    public void SetValue(bool value)
    {
        Value = value;
        OnValueChanged?.Invoke(value);
    }
    
}
