namespace MelbeMex.Transport.GenericProtocol.Logistics
{
    public enum LocationTypes
    {
        CIRCLE
    }

    public class LocationPoint
    {
        public LocationPoint(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
    }

    /// <summary>
    /// An area on the map; a CIRCLE is a centre point and a radius in metres.
    /// </summary>
    public class Location
    {
        public Location(LocationTypes locationType)
        {
            LocationType = locationType;
        }

        public LocationTypes LocationType { get; private set; }
        public LocationPoint CentrePoint { get; set; }
        public int Radius { get; set; }
    }
}
