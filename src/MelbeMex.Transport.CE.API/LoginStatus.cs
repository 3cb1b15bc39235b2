namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// Where a driver's login with the MCC stands.
    /// </summary>
    public enum LoginStatus
    {
        Requested,
        Waiting,
        LoggedIn,
        LoggedOut,
        LoginFailed
    }
}
