/// <summary>
/// One radio station's data; a center with no callsign, such as the default value, counts as empty.
/// </summary>
public struct FrequencyCenter
{
    public string FIR;
    public string RemoteName;
    public string CallSign;
    public WorldCoordinate Coords;
    public float Frequency;
    public string AreaCode;

    public bool IsEmpty
    {
        get => string.IsNullOrEmpty(CallSign);
    }
}
