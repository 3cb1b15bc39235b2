namespace MelbeMex.Transport.GenericProtocol.Logistics
{
    /// <summary>
    /// The kind of call or SMS a phone-call report tells the MCC about.
    /// </summary>
    public enum PhoneCallTypes
    {
        IncomingCall,
        IncomingSMS,
        OutgoingCall,
        OutGoingSMS,
        PhoneNumberDialled
    }
}
