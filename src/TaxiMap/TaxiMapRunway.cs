/*
 * Renders one runway on the taxi map as a line with a number canvas at each end. Sync fixes the
 * line width, marking widths and labels once. Update then recomputes both ends from the player
 * data every frame and places each canvas a short way inside its end, facing along the runway.
 * Without a reverse runway, the far end is projected from the heading and length.
 */
using TMPro;
using UnityEngine;

namespace TaxiMap
{
    public class TaxiMapRunway : MonoBehaviour
    {
        [SerializeField]
        private LineRenderer lineRenderer;
        [SerializeField]
        private TextMeshProUGUI runwayNumbers01, runwayNumbers02;
        [SerializeField]
        private Transform runwayCanvas01, runwayCanvas02;
        [SerializeField]
        private RectTransform runwayMarkings01, runwayMarkings02;

        [SerializeField]
        private CommonData commonData;

        private RunwayDetails runway, reverseRunway;

        public void Sync(RunwayDetails runway, RunwayDetails reverseRunway, string runwayId1, string runwayId2)
        {
            this.runway = runway;
            this.reverseRunway = reverseRunway;

            // Half the width, converted from feet to meters and scaled, minus 0.5; the constant
            // line width below uses this value.
            float runwayWidthInMeters = runway.widthFeet * 0.3048f * TransformUtilities.shrinkScale / 2;
            runwayWidthInMeters -= 0.5f;

            float minRunwayWidth = 150;
            float maxRunwayWidth = 200;

            // Runways narrower than 150 feet get no markings or numbers, but their line width is
            // still set.
            if (runway.widthFeet < minRunwayWidth)
            {
                runwayMarkings01.gameObject.SetActive(false);
                runwayMarkings02.gameObject.SetActive(false);
                runwayNumbers01.gameObject.SetActive(false);
                runwayNumbers02.gameObject.SetActive(false);
            }
            else
            {
                const float runwayMarkingWidthMin = 8;
                const float runwayMarkingWidthMax = 12;

                // Marking width runs from 8 to 12 across 150–200 feet. For example, 175 feet gives
                // 0.5 and a width of 10, and anything over 200 feet gives 12.
                float clampedRunwayWidth = Mathf.Clamp(runway.widthFeet, minRunwayWidth, maxRunwayWidth);
                float normalizedRunwayValue = Mathf.InverseLerp(minRunwayWidth, maxRunwayWidth, clampedRunwayWidth);
                float lerpedWidth = Mathf.Lerp(runwayMarkingWidthMin, runwayMarkingWidthMax, normalizedRunwayValue);

                runwayMarkings01.sizeDelta = new Vector2(lerpedWidth, runwayMarkings01.sizeDelta.y);
                runwayMarkings02.sizeDelta = new Vector2(lerpedWidth, runwayMarkings02.sizeDelta.y);

                runwayNumbers01.text = ReturnRunwaySubstrings(runwayId1);
                runwayNumbers02.text = ReturnRunwaySubstrings(runwayId2);
            }

            AnimationCurve widthCurve = new AnimationCurve();
            widthCurve.AddKey(0, runwayWidthInMeters);
            widthCurve.AddKey(1, runwayWidthInMeters);
            lineRenderer.widthCurve = widthCurve;
        }

        private void Update()
        {
            UpdateRunway();
        }

        private string ReturnRunwaySubstrings(string runwayId)
        {
            // Two-character ids pass through unchanged. Longer ids put the third character on a
            // second line, so 09L becomes 09<br>L and any characters after the third are dropped.
            if (runwayId.Length == 2)
                return runwayId;

            string runwaySubstring01 = runwayId.Substring(0, 2);
            string runwaySubstring02 = runwayId.Substring(2, 1);

            return runwaySubstring01 + "<br>" + runwaySubstring02;
        }

        private void UpdateRunway()
        {
            Vector3 startPos = runway.ReturnStartPos(commonData.PlayerData, true);
            float runwayLengthInMeters = runway.lengthFeet * 0.3048f * TransformUtilities.shrinkScale;
            Vector3 runwayDir = runway.ReturnRunwayDir(commonData.PlayerData);
            Vector3 endPos = reverseRunway == null ? startPos + runwayDir * runwayLengthInMeters : reverseRunway.ReturnStartPos(commonData.PlayerData, true);

            // The line sits 3 units below the runway ends and the canvases 3 units above them, so
            // the labels render over the line.
            lineRenderer.SetPosition(0, startPos - Vector3.up * 3);
            lineRenderer.SetPosition(1, endPos - Vector3.up * 3);

            float runwayComponentsOffset = 2;
            // Each canvas sits 2 units inward from its end and faces into the runway; the second
            // canvas uses the inverse direction.
            runwayCanvas01.transform.position = startPos + Vector3.up * 3 + runwayDir * runwayComponentsOffset;
            runwayCanvas01.transform.forward = runwayDir;

            Vector3 invertRunwayDir = runway.ReturnInverseRunwayDir(commonData.PlayerData);
            runwayCanvas02.transform.position = endPos + Vector3.up * 3 + invertRunwayDir * runwayComponentsOffset;
            runwayCanvas02.transform.forward = invertRunwayDir;
        }
    }
}
