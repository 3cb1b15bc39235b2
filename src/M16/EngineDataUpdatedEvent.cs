namespace MelbeMex.Transport.CE.Core.M16
{
    /// <summary>
    /// Called to notify the client that "Engine Data" has been
    /// updated, and should be displayed.  
    /// </summary>
    public delegate void EngineDataUpdated(EngineData engineData);
}
