using UnityEngine;

namespace UI
{
    /// <summary>
    /// Application-wide window settings.
    /// </summary>
    public static class ProjectMaster
    {
        public const int defaultScreenWidth = 1920;
        public const int defaultScreenHeight = 1080;

        /// <summary>
        /// Puts the window back to its default size, windowed, e.g. after it was resized off the
        /// screen.
        /// </summary>
        public static void RestoreDefaultScreenSize()
        {
            Screen.SetResolution(defaultScreenWidth, defaultScreenHeight, false);
        }
    }
}
