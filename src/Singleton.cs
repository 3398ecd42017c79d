using UnityEngine;

/// <summary>
/// One live instance per type, registered while enabled (the last one enabled wins): main is
/// null and exists false before OnEnable and after OnDisable or destruction.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T main { get; private set; }

    public static bool exists => main != null;

    protected virtual void OnEnable()
    {
        main = (T)this;
    }

    protected virtual void OnDisable()
    {
        if (ReferenceEquals(main, this))
            main = null;
    }
}
