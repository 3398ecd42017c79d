/*
 * Maps one aircraft record from a JSON feed onto a DataFeederAircraft. Scalar fields and the
 * position object are copied straight across. The loosely typed identity JObject is read key by
 * key into a DataFeederIdentity, and the flight plan is converted by its own extraction method
 * only when one is present.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class DataFeederAircraftJson
{
    public string id;
    public string departureicao;
    public string arrivalicao;
    public string livery;
    public string wtc;

    public bool isstatic;
    public bool isonground;
    public JObject identity;
    public DataFeederPosition position;
    public DataFeederPlanningJson plan;

    public DataFeederAircraft ExtractDataFeedActiveAircraft()
    {
            DataFeederAircraft feedAircraft = new DataFeederAircraft();
            feedAircraft.id = this.id;
            feedAircraft.departureicao = this.departureicao;
            feedAircraft.arrivalicao = this.arrivalicao;
            feedAircraft.isStatic = this.isstatic;
            feedAircraft.livery = this.livery;
            feedAircraft.isOnGround = this.isonground;
            DataFeederIdentity tempIdentity = new DataFeederIdentity();
            // Each key is indexed and then converted with ToString. A key missing from identity
            // gives a null token, so the ToString call throws instead of producing an empty value.
            // A null identity throws in the same way.
            tempIdentity.callsign = this.identity["callsign"].ToString();
            tempIdentity.flightnumber = this.identity["flightnumber"].ToString();
            tempIdentity.idoperator = this.identity["operator"].ToString();
            tempIdentity.realop = this.identity["realop"].ToString();
            tempIdentity.idType = this.identity["type"].ToString();
            tempIdentity.registration = this.identity["registration"].ToString();
            tempIdentity.atcairline = this.identity["atcairline"].ToString();
            feedAircraft.identity = tempIdentity;
            feedAircraft.position = this.position;

            // With no plan, feedAircraft.plan keeps whatever default a new DataFeederAircraft has.
            if (this.plan != null)
            {
                feedAircraft.plan = this.plan.ExtractPlanningFromJson();
            }

            return feedAircraft;
    }
}
