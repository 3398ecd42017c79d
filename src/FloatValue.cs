/*
 * Shared float setting kept as an asset. SetValue stores the value and then raises OnValueChanged
 * on every call, even when the value is unchanged.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Float Value")]
public class FloatValue : ScriptableObject
{
    public delegate void ValueChangedHandler(float value);

    public event ValueChangedHandler OnValueChanged;

    [field: SerializeField] public float Value { get; private set; }
    
    public void SetValue(float value)
    {
        Value = value;
        OnValueChanged?.Invoke(value);
    }
    
}
