using UnityEngine;

/// <summary>
/// This MonoBehaviour has empty lifecycle methods and does nothing.
/// </summary>
public class GoogleSheetsTest : MonoBehaviour
{
    // Use this for initialization
    private void Start()
    {
    }

    // Update is called once per frame
    private void Update()
    {
    }
}
