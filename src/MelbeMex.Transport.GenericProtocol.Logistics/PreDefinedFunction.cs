namespace MelbeMex.Transport.GenericProtocol.Logistics
{
    /// <summary>
    /// Functions the MCC can start on the unit by their id; the unit answers with the same id.
    /// </summary>
    public static class PreDefinedFunction
    {
        /// <summary>
        /// The function id, sent as one byte.
        /// </summary>
        public enum PredefinedFunction
        {
            DropMccQueue = 1,
            MccQueueCount = 2,
            GetFirstMccPacket = 3,
            SendNextMccPacket = 4,
            RemoveMccPacket = 5,
            VideoTransportViewPositions = 6
        }
    }
}
