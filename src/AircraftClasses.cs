/*
 * Holds the in-memory shape of a tracked aircraft and turns flight-plan data parsed from JSON into
 * it. DataFeederAircraft groups an identity, a position and a plan, and derives the airline code,
 * flight number and spoken callsign from the identity fields, choosing by whether atcairline is
 * empty. The Json-suffixed classes mirror the plan classes but keep the route as raw JObject
 * entries. ExtractPlanningFromJson calls ExtractToAssignedPlan, which turns each entry into a
 * DataFeederRouteElement.
 */
using System.Collections.Generic;
using UnityEngine;

//Raw aircraft data
public class DataFeederAircraft
{
    public string id;
    public string departureicao;
    public string arrivalicao;
    public string livery;
    public bool isStatic;
    public bool isOnGround;
    /// <summary>
    /// The three parts are created with the aircraft, so identity, position and plan are non-null
    /// until replaced, while the plan's assignedplan still starts null.
    /// </summary>
    public DataFeederIdentity identity = new DataFeederIdentity();
    public DataFeederPosition position = new DataFeederPosition();
    public DataFeederPlanning plan = new DataFeederPlanning();

    public string GetAircraftICAO()
    {
        // Only the empty string selects the other branch. With atcairline set, realop wins;
        // otherwise the first three characters of the callsign are taken, e.g. callsign "BAW123"
        // gives "BAW", which needs a callsign of at least three characters.
        if (this.identity.atcairline != "")
        {
            //Simbrief flight
            if (this.identity.realop != "")
            {
                return this.identity.realop;
            }
            else
            {
                return this.identity.callsign.Substring(0, 3);
            }
        }
        else
        {
            return this.identity.callsign;
        }
    }

    /// <summary>
    /// Pairs with GetAircraftICAO: for callsign "BAW123" the airline part is "BAW" and this returns
    /// the rest, "123"; with no atcairline there is no split and the result is empty.
    /// </summary>
    public string GetAircraftFlightNumber()
    {
        if (this.identity.atcairline != "")
        {
            //Simbrief flight
            return this.identity.callsign.Substring(3, this.identity.callsign.Length - 3);
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the ATC airline text when set, otherwise the raw callsign.
    /// </summary>
    public string GetAircraftATCCallsign()
    {
        if (this.identity.atcairline != "")
        {
            return this.identity.atcairline;
        }
        else
        {
            return this.identity.callsign;
        }
    }
}

public class DataFeederIdentity
{
    public string callsign;
    public string flightnumber;
    public string idoperator;
    public string realop;
    public string idType;
    public string registration;
    public string atcairline;
}
public class DataFeederPosition
{
    public Vector3 worldPosition = new Vector3();
    public float latitude;
    public float longitude;
    public bool latlonchanged;
    public int altitude;
    public int verticalspeed;
    public int track;
    public int groundspeed;
}

public class DataFeederPlanning
{
    public int altitude;
    public bool altitudeestimate;
    public DataFeederAssignedPlan assignedplan;

}
/// <summary>
/// JSON-side twin of DataFeederPlanning, whose assignedplan keeps the route as untyped JObject
/// entries until extracted.
/// </summary>
public class DataFeederPlanningJson
{
    public int altitude;
    public bool altitudeestimate;
    public DataFeederAssignedPlanJson assignedplan;
    public DataFeederPlanning ExtractPlanningFromJson()
    {
        DataFeederPlanning dataFeederPlanning = new DataFeederPlanning();
        dataFeederPlanning.altitude = altitude;
        dataFeederPlanning.altitudeestimate = altitudeestimate;
        // A missing assignedplan leaves the result's assignedplan null rather than an empty plan.
        if (assignedplan is not null)
        {
            dataFeederPlanning.assignedplan = assignedplan.ExtractToAssignedPlan();
        }
        return dataFeederPlanning;
    }
}
public class DataFeederAssignedPlan
{
    public string fromICAO;
    public string toICAO;
    public bool departureSet;
    public bool arrivalSet;
    public bool approachSet;
    public int maxAltitude;
    public float distance;
    public string flightnumber;
    public int waypoints;
    public List<DataFeederRouteElement> route;
}
public class DataFeederAssignedPlanJson
{
    public string fromICAO;
    public string toICAO;
    public bool departureSet;
    public bool arrivalSet;
    public bool approachSet;
    public int maxAltitude;
    public float distance;
    public string flightnumber;
    public int waypoints;
    public List<Newtonsoft.Json.Linq.JObject> route;
    public DataFeederAssignedPlan ExtractToAssignedPlan()
    {
        DataFeederAssignedPlan dataFeederAssignedPlan = new DataFeederAssignedPlan();
        dataFeederAssignedPlan.fromICAO = fromICAO;
        dataFeederAssignedPlan.toICAO = toICAO;
        dataFeederAssignedPlan.departureSet = departureSet;
        dataFeederAssignedPlan.arrivalSet = arrivalSet;
        dataFeederAssignedPlan.approachSet = approachSet;
        dataFeederAssignedPlan.maxAltitude = maxAltitude;
        dataFeederAssignedPlan.distance = distance;
        dataFeederAssignedPlan.flightnumber = flightnumber;
        dataFeederAssignedPlan.waypoints = waypoints;
        // The route list is always created, so callers get an empty list, never null, when the
        // JSON has no route.
        dataFeederAssignedPlan.route = new List<DataFeederRouteElement>();
        if (route is not null)
        {
            foreach (Newtonsoft.Json.Linq.JObject element in route)
            {
                DataFeederRouteElement dataFeederRouteElement = new DataFeederRouteElement();
                // Each route entry must carry ident, type, lat, lon, alt and altset, because the
                // casts and ToString calls run on the looked-up token directly; only name is
                // optional and becomes an empty string when absent.
                dataFeederRouteElement.ident = element["ident"].ToString();
                dataFeederRouteElement.routeElementType = element["type"].ToString();
                dataFeederRouteElement.lat = (float)element["lat"];
                dataFeederRouteElement.lon = (float)element["lon"];
                dataFeederRouteElement.alt = (int)element["alt"];
                dataFeederRouteElement.altset = (int)element["altset"];
                dataFeederRouteElement.name = element["name"] is not null ? element["name"].ToString() : "";
                dataFeederAssignedPlan.route.Add(dataFeederRouteElement);
            }
        }
        return dataFeederAssignedPlan;
    }

}
public class DataFeederRouteElement
{
    public string ident;
    public string routeElementType;
    public float lat;
    public float lon;
    public int alt;
    public int altset;
    public string name;
}
