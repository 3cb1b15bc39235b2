namespace MelbeMex.Transport.GenericProtocol.Logistics
{
    /// <summary>
    /// The code of an error message from the MCC.
    /// </summary>
    public enum LogisticsErrorCodes
    {
    }
}
