/*
 * Keeps the scrollbar handle from shrinking below minHandleSize.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class ScrollbarHandleMinSize : MonoBehaviour
    {
        [SerializeField] private Scrollbar scrollbar;
        [SerializeField] private float minHandleSize = .15f;
        
        /// <summary>
        /// Runs after Update, so with the default minimum a size of 0.05 set earlier in the frame
        /// is raised to 0.15.
        /// </summary>
        private void LateUpdate()
        {
            if (scrollbar.size < minHandleSize)
                scrollbar.size = minHandleSize;
        }
    }
}
