namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// The MCC interface a data handler speaks; the M16 and the services file give each its
    /// channel.
    /// </summary>
    public enum InterfaceType
    {
        Logistics,
        Mstp,
        DrvPts,
        CDMA
    }
}
