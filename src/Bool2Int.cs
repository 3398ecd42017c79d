/// <summary>
/// A flag stored as an int (PlayerPrefs): False is 0, True is 1.
/// </summary>
public enum Bool2Int
{
    False, True
}
