/*
 * Bundles one queued flight's record, livery, progress value and three status flags into a value
 * type; the constructor sets every property from its arguments.
 */
namespace TrafficAI
{
    /// <summary>
    /// Because this is a struct, a copy read from a collection is separate, so setting a property
    /// on that copy leaves the stored value unchanged.
    /// </summary>
    public struct QueuedTrafficFlight
    {
        public string FlightId { get; set; }
        public TrafficFlightDB TrafficFlight { get; set; }
        public Livery Livery { get; set; }
        public double TimeElapsedPercent { get; set; }
        public bool IsAtDestination { get; set; }
        public bool IsParked { get; set; }
        public bool IsDeparting { get; set; }

        public QueuedTrafficFlight(string flightId, 
            TrafficFlightDB trafficFlight, 
            Livery livery, 
            double timeElapsedPercent,
            bool isAtDestination,
            bool isParked,
            bool isDeparting)
        {
            FlightId = flightId;
            TrafficFlight = trafficFlight;
            Livery = livery;
            TimeElapsedPercent = timeElapsedPercent;
            IsAtDestination = isAtDestination;
            IsParked = isParked;
            IsDeparting = isDeparting;
        }
    }    
}
