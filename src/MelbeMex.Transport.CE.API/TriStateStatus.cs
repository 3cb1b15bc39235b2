namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// A device state: ON or Off for a switch such as the ignition, Off, Good or Bad for a link
    /// such as the satellite modem.
    /// </summary>
    public enum TriStateStatus
    {
        ON,
        Off,
        Good,
        Bad
    }
}
