using System;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.CE.API
{
    /// <summary>
    /// An interface asks for data to go to the MCC on its channel; oldProtocol picks the old MCC
    /// packet format.
    /// </summary>
    public delegate void SendMessageToMcc(byte[] data, int channel, MCCPacketType packetType, bool oldProtocol);

    /// <summary>
    /// A packet of that type was sent or received at that time.
    /// </summary>
    public delegate void MccPacketDelegate(DateTime time, MCCPacketType packetType);

    /// <summary>
    /// An MCC interface (a data handler) of the "Mcc" service: it builds the packets of one
    /// interface type for its channel and parses what the MCC sends on it.
    /// </summary>
    public interface IMccInterface
    {
        int Channel { get; set; }
        InterfaceType InterfaceType { get; }
        /// <summary>
        /// True if the interface also takes old-protocol packets (channel -1).
        /// </summary>
        bool ReceiveOldProtocolPacketsOnDefaultChannel { get; }
        void SetResponseTimer(ResponseTimer timer);
        /// <summary>
        /// mobileIdFirstInitialised is true on the first confirmation of the ids after start-up.
        /// </summary>
        void UpdateFleetAndVehicle(int fleetId, int vehicleId, int mobileId, bool mobileIdFirstInitialised);
        /// <summary>
        /// True if the packet was understood and handled.
        /// </summary>
        bool ParseDataPacket(byte[] payloadData);
        /// <summary>
        /// The MCC acknowledged the packet; true if the queue may send the next one.
        /// </summary>
        bool AcknowledgeReceived(IMccPacket packet);
        /// <summary>
        /// The packet was not acknowledged after its retries; true if it is to be sent again.
        /// </summary>
        bool PayloadRetryFail(IMccPacket packet);
        bool IsKeepAlive(IMccPacket packet);
        event SendMessageToMcc OnSendMessageToMcc;
        event MccPacketDelegate OnPacketReceived;
    }
}
