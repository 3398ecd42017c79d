using System;
using UnityEngine;

/// <summary>
/// The build's version data, set on the asset: the version shown to the user and compared with the
/// update server's, the version class the updater asks for, and whether this build runs AI traffic.
/// An internal build skips the updater.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Data/Version Master Asset")]
public class VersionMasterAsset : ScriptableObject
{
    [Serializable]
    public class VersionData
    {
        public string Version;
        public bool EnableTraffic;
        public string VersionClass;
    }

    [field: SerializeField] public VersionData BuildVersion { get; private set; } = new VersionData();
    [field: SerializeField] public bool InternalBuild { get; private set; }
}
