/// <summary>
/// Mutable description of a static object for SimConnectBindingWrapper.InjectObject, which reads
/// objectType, latitude, longitude and heading. Each With… setter assigns one field and returns the
/// same instance for chaining, and heading is widened from float to double.
/// </summary>
public class SimObjectDefinition
{
    public double latitude;
    public double longitude;
    public double heading;
    public int requestId;
    public int simId;
    public string objectType = string.Empty;
    public string externalId = string.Empty;

    public SimObjectDefinition WithLatitude(double lat)
    {
        this.latitude = lat;
        return this;
    }

    public SimObjectDefinition WithLongitude(double lon)
    {
        this.longitude = lon;
        return this;
    }

    public SimObjectDefinition WithHeading(float head)
    {
        this.heading = (double)head;
        return this;
    }

    public SimObjectDefinition WithObjectftType(string objectType)
    {
        this.objectType = objectType;
        return this;
    }
}
