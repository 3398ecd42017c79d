/*
 * A throwable donut that is eaten by quick taps. Sync sets its sprite sequence and spawner and
 * must run before any tap; each short click advances one sprite and notifies the spawner, and the
 * last chomp destroys it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EasterEggs
{
    public class DonutController : PhysicsObjectBase
    {
        [SerializeField] private Image donutImage;

        private DonutDataAsset.DonutData donutData;
        private UI.DonutSpawner donutSpawner;

        private int donutChomps;
        private int donutChompsMax;

        public void Sync(DonutDataAsset.DonutData donutData, UI.DonutSpawner donutSpawner)
        {
            this.donutData = donutData;
            this.donutSpawner = donutSpawner;

            donutChomps = 0;
            donutChompsMax = donutData.donutSprites.Count;

            // update current sprite
            donutImage.sprite = donutData.donutSprites[0];
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            // A press released within 0.1 seconds counts as a chomp; the base call still runs
            // afterwards to restore physics and apply the throw.
            if (Time.time - startClickTime < 0.1f)
            {
                OnChomp();
            }

            base.OnPointerUp(eventData);
        }

        private void OnChomp()
        {
            donutChomps++;
            donutSpawner.OnChomp();

            // With three sprites, chomps one and two show sprites 1 and 2 and the third destroys
            // the donut; the spawner is told about every chomp, including the last.
            if (donutChomps >= donutChompsMax)
            {
                // Destroy after chomping
                Destroy(gameObject);
                return;
            }

            // change sprite
            donutImage.sprite = donutData.donutSprites[donutChomps];
        }
    }
}
