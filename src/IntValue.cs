/*
 * Shared int setting kept as an asset. SetValue stores the value and then raises OnValueChanged on
 * every call, even when the value is unchanged.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Int Value")]
public class IntValue : ScriptableObject
{
    public delegate void ValueChangedHandler(int value);

    public event ValueChangedHandler OnValueChanged;

    [field: SerializeField] public int Value { get; private set; }
    
    public void SetValue(int value)
    {
        Value = value;
        OnValueChanged?.Invoke(value);
    }
    
}
