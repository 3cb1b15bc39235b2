namespace MelbeMex.Sys.GPS
{
    public delegate void GPSValueChanged(IGPSProcessed sender, GPRMCPosition position);
    public delegate void GPSRawValueChanged(IGPSRaw sender, string rawString);

    /// <summary>
    /// A GPS source: its parsed positions and its raw sentences.
    /// </summary>
    public interface IGPSService
    {
        IGPSProcessed Processed { get; }
        IGPSRaw Raw { get; }
    }

    /// <summary>
    /// Parsed positions: one GPRMCReceived per RMC sentence, ValidChanged when the fix turns valid
    /// or invalid, and the latest position.
    /// </summary>
    public interface IGPSProcessed
    {
        event GPSValueChanged GPRMCReceived;
        event GPSValueChanged ValidChanged;
        GPRMCPosition Position { get; }
    }

    /// <summary>
    /// Raw lines: RawValue for every line received, NMEARawValue for every NMEA sentence whose
    /// checksum holds, and one event per sentence kind.
    /// </summary>
    public interface IGPSRaw
    {
        event GPSRawValueChanged GPGGARawValue;
        event GPSRawValueChanged GPRMCRawValue;
        event GPSRawValueChanged GPZDARawValue;
        event GPSRawValueChanged NMEARawValue;
        event GPSRawValueChanged RawValue;
    }
}
