/*
 * Asset listing the donut variants: each DonutData pairs a DonutType with the ordered sprites
 * DonutController steps through, sprite 0 shown first and each chomp advancing one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EasterEggs
{
    [CreateAssetMenu(menuName = "TorriLio/Donut Data Asset")]
    public class DonutDataAsset : ScriptableObject
    {
        public enum DonutType
        {
            Glazed,
            Sprinkles,
            Chocolate
        }

        [System.Serializable]
        public class DonutData
        {
            public DonutType donutType;

            [Space]
            public List<Sprite> donutSprites;
        }

        [field : SerializeField] public List<DonutData> DonutDataEntires { get; private set; } = new List<DonutData>();
    }
}
