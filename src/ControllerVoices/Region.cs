/*
 * Lists the controller voice regions as one enum; US is the first member, so default(Region) is
 * US.
 */
using UI;
using UnityEngine;

namespace ControllerVoices
{
    public enum Region
    {
        US, UK, Arabic, India, Czech, Denmark, Belgium, Netherlands, Australia, Philippines,
        Finland, Canada, France, Germany, Greece, Israel, Hungary, Indonesia, Italy, Japan,
        Korea, Malaysia, China, Norway, Poland, Brazil, Portugal, Romania, Russia, Slovakia,
        Spain, Sweeden, Turkey, Ukraine, Vietnam, SouthAmerica
    }
}
