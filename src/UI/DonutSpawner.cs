using EasterEggs;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Drops a random donut from the donut buttons; each chomp plays its sound and is passed on to
    /// the toolbar.
    /// </summary>
    public class DonutSpawner : MonoBehaviour
    {
        [SerializeField] private DonutController donutPrefab;
        [SerializeField] private Transform donutHolder;
        [SerializeField] private DonutDataAsset donutDataAsset;
        [SerializeField] private AudioSource chompSfx;

        public void OnSpawnDonut()
        {
            var donutEntries = donutDataAsset.DonutDataEntires;
            var donutData = donutEntries[Random.Range(0, donutEntries.Count)];

            var donut = Instantiate(donutPrefab, transform.position, Quaternion.identity, donutHolder);
            donut.Sync(donutData, this);
        }

        public void OnChomp()
        {
            chompSfx.Play();
            Singleton<ToolbarServer>.main.SendDonut();
        }
    }
}
