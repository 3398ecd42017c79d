/*
 * Plain settable-property record describing one aircraft livery: its identity, parking
 * preferences, static attitude values and cargo status. It has no behaviour.
 */
namespace TrafficAI
{
    public class Livery
    {
        public ModelAuthor modelAuthor { get; set; }
        public string title { get; set; }
        public string airline { get; set; }
        public string model { get; set; }
        public string parking { get; set; }
        public string parkingAirline { get; set; }
        public string registration { get; set; }
        public string icaoType { get; set; }
        public float parkingX { get; set; }
        public float staticPitch { get; set; }
        public float staticCG { get; set; }
        public bool isCargo { get; set; }
    }
}
