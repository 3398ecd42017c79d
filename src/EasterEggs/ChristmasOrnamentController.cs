/*
 * Gives a throwable ornament a random sprite from ornamentSprites and a random starting spin
 * between -100 and 100 when it starts; dragging and throwing come from PhysicsObjectBase.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EasterEggs
{
    public class ChristmasOrnamentController : PhysicsObjectBase
    {
        [SerializeField] private Image ornamentImage;

        [Space]
        [SerializeField] private List<Sprite> ornamentSprites = new List<Sprite>();

        private void Start()
        {
            int randomSprite = UnityEngine.Random.Range(0, ornamentSprites.Count);
            ornamentImage.sprite = ornamentSprites[randomSprite];

            rb.AddTorque(UnityEngine.Random.Range(-100f, 100f));
        }
    }
}
