/// <summary>
/// Mutable description of an aircraft to place in the simulator. It is filled through chained With…
/// setters, and each one assigns one field and returns the same instance.
/// SimConnectBindingWrapper.InjectAircraft then reads the fields. Float inputs are widened to
/// double, except airspeed, which is cast to long and so loses its fraction toward zero: 250.7
/// becomes 250. Strings start empty rather than null. InjectAircraft takes its request id as a
/// separate argument and does not read requestId, simId, externalId or throttle.
/// </summary>
public class SimAircraftDefinition
{
    public double altitude;
    public double latitude;
    public double longitude;
    public double heading;
    public double pitch;
    public double bank;
    public long airSpeed;
    public int throttle;
    public bool onGround;
    public int requestId;
    public int simId;
    public string aircraftType = string.Empty;
    public string tailNumber = string.Empty;
    public string externalId = string.Empty;

    public SimAircraftDefinition WithAltitude(float alt)
    {
        altitude = (double)alt;
        return this;
    }

    public SimAircraftDefinition WithLatitude(double lat)
    {
        latitude = lat;
        return this;
    }

    public SimAircraftDefinition WithLongitude(double lon)
    {
        longitude = lon;
        return this;
    }

    public SimAircraftDefinition WithHeading(float head)
    {
        heading = (double)head;
        return this;
    }

    public SimAircraftDefinition WithPitch(float pitch)
    {
        this.pitch = pitch;
        return this;
    }

    public SimAircraftDefinition WithBank(float bank)
    {
        this.bank = (double)bank;
        return this;
    }

    public SimAircraftDefinition WithAirSpeed(float airSpeed)
    {
        this.airSpeed = (long)airSpeed;
        return this;
    }

    public SimAircraftDefinition WithThrottle(int throttle)
    {
        this.throttle = throttle;
        return this;
    }

    public SimAircraftDefinition IsOnGround(bool onGround)
    {
        this.onGround = onGround;
        return this;
    }

    public SimAircraftDefinition WithAircraftType(string aircraftType)
    {
        this.aircraftType = aircraftType;
        return this;
    }

    public SimAircraftDefinition WithTailNumber(string tailNumber)
    {
        this.tailNumber = tailNumber;
        return this;
    }
}
