namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// Units in which distances and speeds are shown.
    /// </summary>
    public enum DistanceSpeed
    {
        KilometersPerHour,
        MilesPerHour
    }
}
