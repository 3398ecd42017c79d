/*
 * Switches between two GameObject groups: each method activates one group and deactivates the
 * other, so after either call only one of them is shown.
 */
using UnityEngine;

namespace UI
{
    public class LegalWindowGroups : MonoBehaviour
    {
        [SerializeField] private GameObject group1;
        [SerializeField] private GameObject group2;

		public void SetFirstGroup()
		{
            this.group1.SetActive(true);
            this.group2.SetActive(false);
        }

        public void SetSecondGroup()
        {
            this.group1.SetActive(false);
            this.group2.SetActive(true);
        }
    }
}
