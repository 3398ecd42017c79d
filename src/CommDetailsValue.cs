/*
 * Shared CommDetails holder kept as an asset. SetValue replaces the value without raising any
 * event.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Comm Details Value")]
public class CommDetailsValue : ScriptableObject
{
    [field: SerializeField] public CommDetails Value { get; private set; }
    
    public void SetValue(CommDetails value)
    {
        Value = value;
    }
    
}
