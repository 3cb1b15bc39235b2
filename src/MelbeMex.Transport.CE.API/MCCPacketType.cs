namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// Kind of message passed to or from the MCC. The value is kept in the queue file as an int
    /// and sent over the satellite link as one byte, so new members go at the end.
    /// </summary>
    public enum MCCPacketType
    {
        Login,
        Logout,
        Logoff,
        Urgent,
        KeepAlive,
        DataLoginPacket,
        Phone,
        Driver,
        DriverIdRead,
        DownLoadReq,
        DownLoadVerify,
        DownLoadSegment,
        PreDefinedFunction,
        PreDefinedFunction2,
        FleetPhonelist,
        DriverPhoneList,
        List_Predefined_Msgs,
        List_PreTrip,
        Version,
        Asset
    }
}
