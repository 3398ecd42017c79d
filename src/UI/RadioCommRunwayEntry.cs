/*
 * Labels one runway row with the runway text passed in by RadioCommEntry.
 */
using TMPro;
using UnityEngine;

namespace UI
{
    public class RadioCommRunwayEntry : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI runwayNumber;

        public void Sync(string runway)
        {
            runwayNumber.text = runway;
        }
    }
}
