/*
 * Pins an object to the geographic point it started at. Awake turns its scene position into a
 * world coordinate using the player data. Each Update then moves it to that coordinate's current
 * scene position.
 */
using UnityEngine;

public class MaintainWorldCoord : MonoBehaviour
{
    [SerializeField]
    private CommonData commonData;
    private WorldPosition worldPos;
    private bool isInitialized;

    void Awake()
    {
        WorldCoordinate newCoord = TransformUtilities.InverseTransformCoord(transform.position, commonData.PlayerData);
        worldPos = new(newCoord, commonData.PlayerData);
        // Set at the end of Awake; Update skips until the WorldPosition exists.
        isInitialized = true;
    }

    private void Update()
    {
        if (!isInitialized)
        {
            return;
        }

        // Update position based off initial position set by player data class
        transform.position = worldPos.Position;
    }
}
