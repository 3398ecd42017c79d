/*
 * Debug helpers: one logs testField after the WordsToNumbers extension converts it, and the other
 * logs a list count.
 */
using UnityEngine;

public class DebugNumberConverter : MonoBehaviour
{
    [SerializeField] private string testField;
    
    private void ConvertWordsToNumbers()
    {
        Debug.Log(testField.WordsToNumbers());
    }

    private void GetNumberGroups()
    {
        var test = new System.Collections.Generic.List<string> { "dog", "cat", "cat", "horse" };
        if (test.Contains("cat"))
        {
            // Remove drops only the first "cat", so 3 is logged.
            test.Remove("cat");
        }
        Debug.Log(test.Count);
    }
}
