/*
 * Gives managed code access to the native helper library BatcSimConnect.dll. Each private extern
 * is mirrored by a public method that forwards its arguments and returns the native int result.
 * InjectAircraft and InjectObject unpack definition objects into flat argument lists. UpdateCom2
 * chooses between two native entry points based on a flag. The class keeps no per-call state, so
 * every call depends only on the native side's own session, which OpenSimConnect opens and
 * CloseSimConnect ends.
 */
using System.Runtime.InteropServices;

public class SimConnectBindingWrapper
{
    /// <summary>
    /// The DLL is loaded on the first call into any of these externs. If the file is missing, the
    /// call throws DllNotFoundException, and a missing export throws EntryPointNotFoundException.
    /// With default marshaling, each string goes out as an ANSI char pointer and each bool as a
    /// 4-byte Win32 BOOL, so the native signatures must match that.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int openSimConnect();

    [DllImport("BatcSimConnect.dll")]
    static extern private int closeSimConnect();

    /// <summary>
    /// Returns a struct by value, so the PlayerAircraftData layout must match the native struct
    /// field for field.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private PlayerAircraftData getAircraftData();

    /// <summary>
    /// Read through the public SimObjectData method, which passes the object id straight through.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private SimObjectData getAirportData(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private double getGroundAlt(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private double getPlaneAlt(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int getNextDispatch();

    /// <summary>
    /// SimConnectServerCommunicator calls this once, right after OpenSimConnect returns 0.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int registerDataDefinition();

    /// <summary>
    /// The argument order here is the order InjectAircraft copies out of SimAircraftDefinition.
    /// Airspeed is a long, while the update calls take a double.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int injectAircraft(
        int requestId,
        string aiType,
        string tailNumber,
        double alt,
        double lat,
        double lon,
        double hdng,
        double p,
        double b,
        long aspd,
        bool onground
    );

    [DllImport("BatcSimConnect.dll")]
    static extern private int injectObject(
        int requestId,
        string objectType,
        double lat,
        double lon,
        double hdng
    );

    /// <summary>
    /// Places an aircraft by airport code, not by coordinates, unlike injectAircraft.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int injectStaticAircraft(int requestId, string aiType, string tailNumber, string airportICAO);

    /// <summary>
    /// Looks up the object id the simulator assigned to an earlier request id. The update and light
    /// calls below take that object id, not the request id.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int getRegisteredObjectId(int requestId);

    /// <summary>
    /// Ground update that also carries a centre-of-gravity altitude and a static pitch, which the
    /// plain ground update lacks.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateAircraftGroundAlternate(int objectId, double lat, double lon, double hdng, double aspd, double cgAltitude, double staticPitch);

    [DllImport("BatcSimConnect.dll")]
    static extern private int updateAircraftGround(int objectId, double lat, double lon, double hdng, double aspd);

    /// <summary>
    /// The only position update that carries altitude, pitch and bank; the two ground variants omit
    /// them.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateAircraft(int objectId, double alt, double lat, double lon, double hdng, double p, double b, double aspd);

    [DllImport("BatcSimConnect.dll")]
    static extern private int updateEngines(int objectId, double e1n1, double e2n1, double e1n2, double e2n2, double throttle1, double throttle2);

    [DllImport("BatcSimConnect.dll")]
    static extern private int removeAircraft(int objectId);

    /// <summary>
    /// Takes both the current and the new COM1 frequency; SetCommFrequency supplies both values in
    /// Hz.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateCom1Direct(int oldfrequency, int newfrequency);
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateCom2(int frequency);
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateCom1MSFS2020(int frequency);
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateCom2MSFS2020(int frequency);
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateCom1A380(int frequency);

    /// <summary>
    /// Transponder code is passed as a string, together with an on/off flag.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateXPNDR(int objectId, string transponder, bool transponderOn);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setNavLights(int objectId, bool state);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setLandingLights(int objectId, bool state);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setTaxiLights(int objectId, bool state);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setBeaconLights(int objectId, bool state);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setStrobeLights(int objectId, bool state);

    /// <summary>
    /// The three freeze calls each take an object id and an on/off flag.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int setFreezeAIControl(int objectId, bool state);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setFreezeAIAltitude(int objectId, bool state);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setFreezeAIAttitude(int objectId, bool state);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setGearUp(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setGearDown(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setSpoilersOn(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setSpoilersOff(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setFlaps(int objectId);
    [DllImport("BatcSimConnect.dll")]
    static extern private int retractFlaps(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setReversersOn(int objectId);

    /// <summary>
    /// Fixed throttle presets take only the object id. UpdateEngines is the call that passes
    /// explicit throttle values.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int setThrottle10(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setThrottle40(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setThrottle90(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setThrottle100(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setBaro(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int forceGearDown(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setEngineStartup(int objectId);

    [DllImport("BatcSimConnect.dll")]
    static extern private int setEngineShutdown(int objectId);

    /// <summary>
    /// Takes an engine number, so a single engine can be switched on or off, unlike
    /// setEngineStartup and setEngineShutdown.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int setEngineState(int objectId, int engine, bool state);

    [DllImport("BatcSimConnect.dll")]
    static extern private int forceAltitude(int objectId, double alt);

    [DllImport("BatcSimConnect.dll")]
    static extern private int forcePitch(int objectId, double pitch);

    /// <summary>
    /// Control surface inputs are floats, unlike the doubles used by the other update calls.
    /// </summary>
    [DllImport("BatcSimConnect.dll")]
    static extern private int updateFlightControls(int objectId, float rudder, float elevator, float aileron);

    public int RegisteredObjectId { get; set; } = -1;

    /// <summary>
    /// SimConnectServerCommunicator treats a return of 0 as a successful open.
    /// </summary>
    public int OpenSimConnect()
    {
        return openSimConnect();
    }

    public int CloseSimConnect()
    {
        return closeSimConnect();
    }

    /// <summary>
    /// The airport code string is marshaled as ANSI, like the type and tail-number strings.
    /// </summary>
    public int InjectStaticAircraft(int requestId, string aiType, string tailNumber, string airportICAO) {
        return injectStaticAircraft(requestId, aiType, tailNumber, airportICAO);
    }

    /// <summary>
    /// Uses the requestId argument and ignores simAircraft.requestId, so the caller decides the id.
    /// Altitude, heading, pitch and bank arrive already widened to double by the definition's
    /// setters.
    /// </summary>
    public int InjectAircraft(int requestId, SimAircraftDefinition simAircraft)
    {
        return injectAircraft(
            requestId,
            simAircraft.aircraftType,
            simAircraft.tailNumber,
            simAircraft.altitude,
            simAircraft.latitude,
            simAircraft.longitude,
            simAircraft.heading,
            simAircraft.pitch,
            simAircraft.bank,
            simAircraft.airSpeed,
            simAircraft.onGround);
    }

    /// <summary>
    /// Only objectType, latitude, longitude and heading are forwarded; the definition's requestId,
    /// simId and externalId are not.
    /// </summary>
    public int InjectObject(int requestId, SimObjectDefinition simObject)
    {
        return injectObject(
            requestId,
            simObject.objectType,
            simObject.latitude,
            simObject.longitude,
            simObject.heading);
    }

    public int RemoveAircraft(int objectId)
    {
        return removeAircraft(objectId);
    }

    public int RegisterDataDefinition()
    {
        return registerDataDefinition();
    }

    public int GetRegisteredObjectId(int requestId)
    {
        return getRegisteredObjectId(requestId);
    }

    /// <summary>
    /// Passes cgAltitude and staticPitch through unchanged alongside the ground position and speed.
    /// </summary>
    public int UpdateAircraftGroundAlternate(int objectId, double lat, double lon, double heading, double speed, double cgAltitude, double staticPitch)
    {
        return updateAircraftGroundAlternate(objectId, lat, lon, heading, speed, cgAltitude,staticPitch);
    }

    public int UpdateAircraftGround(int objectId, double lat, double lon, double heading, double speed)
    {
        return updateAircraftGround(objectId, lat, lon, heading, speed);
    }

    /// <summary>
    /// Full airborne update. Unlike the ground variants, it carries altitude, pitch and bank, with
    /// speed as the last argument.
    /// </summary>
    public int UpdateAircraft(int objectId, double alt, double lat, double lon, double heading, double pitch, double bank, double speed)
    {
        return updateAircraft(objectId, alt, lat, lon, heading, bank, pitch, speed);
    }

    /// <summary>
    /// Engine 1 and engine 2 values are passed separately for each quantity, plus two throttle
    /// values.
    /// </summary>
    public int UpdateEngines(int objectId, double e1n1, double e2n1, double e1n2, double e2n2, double throttle1, double throttle2)
    {
        return updateEngines(objectId, e1n1, e2n1, e1n2, e2n2, throttle1, throttle2); 
    }

    public int SetStrobeLights(int objectid, bool state)
    {
        return setStrobeLights(objectid, state);
    }

    public int SetFreezeAIControl(int objectid, bool state)
    {
        return setFreezeAIControl(objectid, state);
    }

    public int SetFreezeAIAltitude(int objectid, bool state)
    {
        return setFreezeAIAltitude(objectid, state);
    }

    public int SetFreezeAIAttitude(int objectid, bool state)
    {
        return setFreezeAIAttitude(objectid, state);
    }

    public int UpdateCom1A380(int frequency)
    {
        return updateCom1A380(frequency);
    }     
    
    /// <summary>
    /// Forwards to updateCom1Direct. SetCommFrequency calls this after converting both strings to
    /// Hz with convertToHz.
    /// </summary>
    public int UpdateCom1(int oldfrequency, int newfrequency)
    {
        return updateCom1Direct(oldfrequency, newfrequency);
    }

    /// <summary>
    /// When msfs2024 is true, this calls updateCom2; otherwise it calls updateCom2MSFS2020. The
    /// frequency value is passed unchanged in both cases.
    /// </summary>
    public int UpdateCom2(int frequency, bool msfs2024)
    {
        if (msfs2024)
        {
            return updateCom2(frequency);
        }
        return updateCom2MSFS2020(frequency);
    }

    public int UpdateXPNDR(int objectid, string transponder, bool transponderOn)
    {
        return updateXPNDR(objectid, transponder, transponderOn);
    }

    public int SetNavLights(int objectid, bool state)
    {
        return setNavLights(objectid, state);
    }

    public int SetLandingLights(int objectid, bool state)
    {
        return setLandingLights(objectid, state);
    }

    public int SetTaxiLights(int objectid, bool state)
    {
        return setTaxiLights(objectid, state);
    }

    public int SetBeaconLights(int objectid, bool state)
    {
        return setBeaconLights(objectid, state);
    }

    public int SetGearUp(int objectid)
    {
        return setGearUp(objectid);
    }

    public int SetGearDown(int objectid)
    {
        return setGearDown(objectid);
    }

    public int SetSpoilersOn(int objectid)
    {
        return setSpoilersOn(objectid);
    }

    public int SetSpoilersOff(int objectid)
    {
        return setSpoilersOff(objectid);
    }

    public int SetFlaps(int objectid)
    {
        return setFlaps(objectid);
    }

    public int RetractFlaps(int objectid)
    {
        return retractFlaps(objectid);
    }

    public int SetReversersOn(int objectid)
    {
        return setReversersOn(objectid);
    }

    /// <summary>
    /// Each SetThrottle preset maps to its own native export; there is no shared setter with a
    /// level argument.
    /// </summary>
    public int SetThrottle10(int objectid)
    {
        return setThrottle10(objectid);
    }

    public int SetThrottle40(int objectid)
    {
        return setThrottle40(objectid);
    }

    public int SetThrottle90(int objectid)
    {
        return setThrottle90(objectid);
    }

    public int SetThrottle100(int objectid)
    {
        return setThrottle100(objectid);
    }

    public int ForceAltitude(int objectid, double alt)
    {
        return forceAltitude(objectid, alt);
    }

    /// <summary>
    /// SimConnectServerCommunicator calls this with the aircraft's StaticPitchDegrees when an
    /// AiCraftData reply arrives for an aircraft on the ground.
    /// </summary>
    public int ForcePitch(int objectid, double pitch)
    {
        return forcePitch(objectid, pitch);
    }

    public int SetBaro(int objectid)
    {
        return setBaro(objectid);
    }

    public int ForceGearDown(int objectid)
    {
        return forceGearDown(objectid);
    }

    /// <summary>
    /// Public name differs from the export: this calls setEngineStartup.
    /// </summary>
    public int SetEngineStart(int objectid)
    {
        return setEngineStartup(objectid);
    }

    public int SetEngineShutdown(int objectid)
    {
        return setEngineShutdown(objectid);
    }

    public int SetEngineState(int objectid, int engineNumber, bool state)
    {
        return setEngineState(objectid, engineNumber, state);
    }

    public int UpdateFlightControls(int objectid, float rudder, float elevator, float aileron)
    {
        return updateFlightControls(objectid, rudder, elevator, aileron);
    }

    /// <summary>
    /// The method shares its name with the struct it returns and reads the data through
    /// getAircraftData.
    /// </summary>
    public PlayerAircraftData PlayerAircraftData()
    {
        return getAircraftData();
    }

    /// <summary>
    /// Reads through getAirportData, passing the object id unchanged.
    /// </summary>
    public SimObjectData SimObjectData(int objectId)
    {
        return getAirportData(objectId);
    }

    /// <summary>
    /// GetGroundAlt and GetPlaneAlt return the native double directly, with no status code.
    /// </summary>
    public double GetGroundAlt(int objectId)
    {
        return getGroundAlt(objectId);
    }

    public double GetPlaneAlt(int objectId)
    {  
        return getPlaneAlt(objectId);
    }

    /// <summary>
    /// Calls getNextDispatch and drops its int result, so callers get no status back.
    /// </summary>
    public void GetNextDispatch()
    {
        getNextDispatch();
    }

}
