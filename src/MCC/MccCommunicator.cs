using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using log4net;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Network;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.OldProtocol;

namespace MelbeMex.Transport.CE.Core.MCC
{
	/// <summary>
	/// Handles the sending and receiving of msgs to/from PAlive
	/// Handles sending the Acks of received msgs.
	/// </summary>
	public class MccCommunicator : IDisposable
	{
		private UdpClient _udpClient;
		private UdpMonitor _udpMonitor;
		private IPEndPoint _targetMCC;
		private ResponseTimer _timer;
		//the number of each packet sent to the MCC
		private byte _sequence;
		private Queue<IMccPacket> _messageQueue;
		private bool _awaitingAck;
		private MemoryStream _receivedData;
		private List<MccLayer> _splitPackets;
		private int _retryCount;
		private int _retrySequence;
		private readonly int MAX_PACKET_SIZE = 700;
		private static readonly int MAX_RETRIES = 3;
		private int _mobileId;
		private object _messageQueueLock = new object();
		private int _lastSequenceNumber;
		private static ILog _log = LogManager.GetLogger(typeof(MccCommunicator));

		public MccCommunicator(ResponseTimer timer)
		{
			_sequence = 0;
			_retrySequence = -1;
			_timer = timer;
			_timer.ResponseTimedOut += new ResponseTimer.ResponseTimerEvent(TimerResponseTimedOut);
			_messageQueue = new Queue<IMccPacket>();
			_splitPackets = new List<MccLayer>();
			_lastSequenceNumber = -1;

		}  
		
		public void SetMobileId(int mobileId)
		{
			_mobileId = mobileId;
		}

		#region setup for sending and receiving msgs from mcc
		/// <summary>
		/// get the mcc and port
		/// </summary>
		/// <param name="targetMcc"></param>
		/// <param name="port"></param>
		public bool SetMccAddress(IPEndPoint targetMcc, int port)
		{
			_log.DebugFormat("MCCComms mcc:{0}",targetMcc.ToString());
			//if the address has changed, change it
			if (_targetMCC == null || !_targetMCC.Equals(targetMcc))
			{
				_targetMCC = targetMcc;
				_log.DebugFormat("setting target MCC to {0}", _targetMCC.Address.ToString());
				if (_udpClient != null)
				{
					//then close the existing udpclient, as it's going to an old address
					_log.DebugFormat("closing existing client and monitor");
					if (_udpMonitor != null)
					{
						_udpMonitor.Error -= new ErrorDelegate(UdpMonitorError);
						_udpMonitor.Received -= new ReceiveDelegate(UdpMonitorReceived);
						_udpMonitor.Dispose();
						_udpMonitor = null;
					}
					else
					{
						_udpClient.Close();
					}
					_udpClient = null;
				}
                _udpClient = new UdpClient(port);
				//set up the udp monitor first so we can start getting messages in
				InitialiseUdpMonitor();
				return true;
			}
			return false;
		}

		private void InitialiseUdpMonitor()
		{
			_udpMonitor = new UdpMonitor(_udpClient);
			_udpMonitor.Error += new ErrorDelegate(UdpMonitorError);
			_udpMonitor.Received += new ReceiveDelegate(UdpMonitorReceived);
			_udpMonitor.Start();
		
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			//the udpmonitor dispose closes socket too
			if (_udpMonitor != null)
			{
				_udpMonitor.Dispose();
			}
		}

		#endregion

		#region Send Payload to MCC

		/// <summary>
		/// Package up the payload into MCC packets, specifying the target state machine id.
		/// Queues all of the packets up into the message queue, then for the first one
		/// creates an MCC packet and asks the gps provider service to send it to the target state machine,
		/// then waits for a response.
		/// If the target state machine id is 0, then the message is forwarded as a broadcast.
		/// </summary>
		/// <param name="payload"></param>
		/// <param name="channel"></param>
		/// <param name="oldProtocol"></param>
		public void SendMessageToMcc(byte[] payload, int channel, bool oldProtocol)
		{
			if (_mobileId <= 0)
			{
				if (OnRetryFail != null)
				{
					IMccPacket mccPacket = null;
					if(oldProtocol)
					{
						mccPacket = CreateMCCPacket((byte)MCCLayer.MccPacketType.Data,0,1,1,payload);
					}
					else
					{
						mccPacket = new MccLayer()
										{
											Channel = channel,
											Type = (byte)MccPacketType.Data,
											Data = payload,
											UnitId = _mobileId
										};
					}
					OnRetryFail(mccPacket);
				}
				return;
			}


			if (_log.IsDebugEnabled)
			{
				_log.DebugFormat("Create MCC packet for channel {1} : {0}",
				                 StringHelper.GetBufferHexString(payload, true, false), channel);
			}
			if (oldProtocol)
			{
				//Handle Old Mag4 MCC Packets
				List<byte[]> segments = GetPayloadIntoMCCSegments(payload, MAX_PACKET_SIZE);

				//now package the payload up for mcc
				//and put the packets onto the queue
				int pNum = 1;
				foreach (byte[] seg in segments)
				{
					lock (_messageQueueLock)
					{
						IMccPacket packet = CreateMCCPacket((byte) MCCLayer.MccPacketType.Data, NextSequenceId(), pNum++,
						                                    segments.Count, seg);
						_messageQueue.Enqueue(packet);
					}
				}
			}
			else
			{
				try
				{
					MccLayer packet = new MccLayer 
                        { 
							Channel = channel, 
							Type = (byte) MccPacketType.Data, 
							Data = payload, 
							UnitId  = _mobileId
                        };

					//larger packets are spit down the time so that M16 can process them,
					//but NXUI's gpsserve does not handle multiple packets in a message
					if (packet.Payload.Length > MAX_PACKET_SIZE)
					{
						MccLayer[] packets = MccLayer.SplitMccPacket(packet, MAX_PACKET_SIZE);
						_log.DebugFormat("splitting MCC packet into {0} packets", packets.Length);

						lock (_messageQueueLock)
						{
							foreach (MccLayer p in packets)
							{
								p.SequenceNumber = (int)NextSequenceId();
								_messageQueue.Enqueue(p);
							}
						}
					}
					else
					{
						packet.SequenceNumber = (int) NextSequenceId();
						lock (_messageQueueLock)
						{
							_messageQueue.Enqueue(packet);
						}
					}
				}
				catch (Exception e)
				{
					_log.Error("creating MccLayer, creating MccLayer from byte[] throw exception", e);
				}
			}
			lock (_messageQueueLock)
			{
				if (_awaitingAck == false)
					SendNextMessage();
			}
		}

		public List<byte[]> GetPayloadIntoMCCSegments(byte[] payload, int maxMCCPacketSize)
		{
			List<byte[]> segments = new List<byte[]>();;

			//work out the number of packets to send
			int numPackets = (payload.Length - 1)/maxMCCPacketSize + 1;
			_log.DebugFormat("{0} packets for message of length {1}", numPackets, payload.Length);

			//then create the packets (msgs can be split then recombined at the other end)
			byte[] data;
			int start = 0;
			for (int i = 1; i <= numPackets; i++)
			{
				//work out the amount for this packet
				if (i == numPackets)
				{
					//last packet, will be a bit smaller than the rest
					data = new byte[payload.Length - start];
				}
				else
				{
					data = new byte[maxMCCPacketSize];
				}
				Array.Copy(payload, start, data, 0, data.Length);
				segments.Add(data);
				start += maxMCCPacketSize;
			}
			return segments;
		}

		public byte NextSequenceId()
		{
			byte next = _sequence;
			if (_sequence == 255)
				_sequence = 0;
			else
				_sequence++;
			return next;
		}

		/// <summary>
		/// This method is used to check whether we are currently downloading a multi-packet message (e.g., zipped message)
		/// If so, don't process any of teh requests till we have acheive teh location
		/// This is required as a new request is not sent till the current request has been acknowledged.
		/// So the new state cannot be applied early
		/// </summary>
		public bool IsDownloadingSplitPacket
		{
			get
			{
				if (_splitPackets.Count > 0 || _receivedData != null)
					return true;
				return false;
			}
		}

		public void ClearMccQueues()
		{
			lock (_messageQueueLock)
			{
				_messageQueue.Clear();
				_awaitingAck = false;
				_timer.ClearTimer(this);
				_retrySequence = -1;
				_lastSequenceNumber = -1;
			}
		}

		private void SendNextMessage()
		{
			if (_messageQueue.Count > 0)
			{
				IMccPacket packet = null;
				lock (_messageQueueLock)
				{
					_awaitingAck = true;
					packet = _messageQueue.Peek();
				}
				if (packet.SequenceNumber == _retrySequence)
				{
					_retryCount++;
					if (_retryCount >= MAX_RETRIES)
					{
						if (packet.PacketTotal > 1)
						{
							//multi-packet message, so if it's failed retry count,
							//then start all the packets again
							_log.DebugFormat("message number {0}, {1} of {2}, reached max retries, setting timer to retry later",
							                 packet.SequenceNumber, packet.PacketNumber, packet.PacketTotal);
							_retryCount = 0;
							_timer.SetTimer(this, null, 5000);
							return;
						}
						_log.DebugFormat("message number {0}, reached max retries, not sending it", packet.SequenceNumber);
						if (OnRetryFail != null)
						{
							OnRetryFail(packet);
						}
						//now remove it from queue and tell state machines not to expect this packet as it's lost
						lock (_messageQueueLock)
						{
							_messageQueue.Dequeue();
						}
						_retryCount = 0;
						SendNextMessage();
						return;
					}
				}
				else
				{
					_retryCount = 0;
					_retrySequence = packet.SequenceNumber;
				}

				if (_udpClient != null)
				{
					_log.DebugFormat("send message to mcc sequence number {0}, {1} of {2}",
					                 packet.SequenceNumber, packet.PacketNumber, packet.PacketTotal);
					byte[] data = packet.ToByteArray;
					_udpClient.Send(data, data.Length, _targetMCC);
				}
				_timer.SetTimer(this, null, 5000);
			}
			else
			{
				_log.Debug("No More messages in Queue");
				lock (_messageQueueLock)
				{
					_awaitingAck = false;
				}
			}
		}

		private void TimerResponseTimedOut(object cookie, object data)
		{
			if (!cookie.Equals(this))
				return;
			lock (_messageQueueLock)
			{
				if (_awaitingAck)
				{
					//timer has expired, 
					//either now retry, or do next message
					SendNextMessage();
				}
			}
		}
		#endregion

		#region Revceive data from MCC

		private void UdpMonitorError(object sender, ErrorArgs args)
		{
			_log.ErrorFormat("error from udpmonitor. {0}", args.Cause.Message);
		}

		private void UdpMonitorReceived(object sender, ReceiveArgs args)
		{
			try
			{
				byte[] data = args.Data;
				IMccPacket packet = MccPackets.DecodeMccPacket(data);
				_log.DebugFormat("received packet {0} on channel {1}, seq {2}", packet.PacketType, packet.Channel, packet.SequenceNumber);
				//All packets to Mobile app should go to mobileApp, but checking anyway
				if (packet.UnitId == _mobileId)
				{
					switch (packet.PacketType)
					{
						case MccPacketType.Ack:
							AcknowledgeMessage(packet.SequenceNumber);
							break;
						case MccPacketType.Data:
							ParseMccDataPacket(packet);
							break;
						default:
							_log.InfoFormat("Unknown MCC packet type {0} in response from MCC", packet.PacketType);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error("Error reading MCC packet:", ex);
			}
		}

		private void ParseMccDataPacket(IMccPacket packet)
		{
			_log.InfoFormat("received MCC packet {2} of {3}, length {0} from MCC for sequence {1}",
											packet.Payload.Length, packet.SequenceNumber, packet.PacketNumber, packet.PacketTotal);
		    SendAcknowledge(packet.SequenceNumber, packet.Channel);
			
			if (packet.SequenceNumber == 0)
			{
				ResetSplitPackets();
			}

			if (packet.SequenceNumber == _lastSequenceNumber && packet.SequenceNumber != 0)
			{
				_log.InfoFormat("duplicate packet, throwing it away");
				return;
			}
			else
			{
				_lastSequenceNumber = packet.SequenceNumber;
			}

			byte[] payload = null;
			if (packet.PacketTotal == 1)
			{
				payload = packet.Payload;
				//just in case there was an unfinised split packet
				ResetSplitPackets();
			}
			else if(packet is MccLayer)
			{
				if (packet.PacketNumber == 1)
				{
					ResetSplitPackets();
				}

				_splitPackets.Add((MccLayer)packet);
				//check if we've got all the packets yet
				if (packet.PacketNumber == packet.PacketTotal)
				{
					try
					{
						//try and recombine the packets
						MccLayer p = MccLayer.ReformMccPacket(_splitPackets.ToArray());
						payload = p.Payload;
						ResetSplitPackets();
					}
					catch (Exception e)
					{
						_log.Error("Unable to refrom a MccLayer Packet", e);
					}
				}
			}
			else
			{
				if (packet.PacketNumber == 1)
				{
					ResetSplitPackets();
				}

				if (_receivedData == null)
				{
					_receivedData = new MemoryStream();
				}
				_receivedData.Write(packet.Payload, 0, packet.Payload.Length);
				//check if we've got all the packets yet
				if (packet.PacketNumber == packet.PacketTotal)
				{
					payload = _receivedData.ToArray();
					ResetSplitPackets();
				}
			}
			//now tell all the state machines, if we got the payload
			if (payload != null && OnDataReceived != null)
			{
				OnDataReceived(payload, packet.Channel);
			}
		}

		private void ResetSplitPackets()
		{
			_splitPackets.Clear();
			if (_receivedData != null)
			{
				_receivedData.Close();
				_receivedData = null;
			}
		}

        private void SendAcknowledge(int sequence, int channel)
        {
            IMccPacket packet = MccPackets.CreateMccAckPacket(channel, _mobileId, sequence);

            //now send it
            byte[] data = packet.ToByteArray;
            if (_udpClient != null)
            {
                _log.DebugFormat("Sending ack for sequence {0} on channel {1}", sequence, channel);
			    _udpClient.Send(data, data.Length, _targetMCC);
            }
        }
		private void AcknowledgeMessage(int sequence)
		{
			//if we have a retry count of more than 0, that belongs to the current packet
			IMccPacket packet = null;
			// The head is checked and removed in one lock, so an ack and the retry timer never
			// both take it.
			lock (_messageQueueLock)
			{
				if (_messageQueue.Count == 0)
				{
					_log.ErrorFormat("MCC received ack message for sequence number {0}, no messages in Queue", sequence);
					return;
				}
				packet = _messageQueue.Peek();
				if (packet.SequenceNumber == sequence)
				{
					//remove the message, so we can send the next message
					//this allows for multi-packet messages to work
					_messageQueue.Dequeue();
				}
			}
			if (packet.SequenceNumber == sequence)
			{
				_log.DebugFormat("Acknowledge received for message, seq {0}", sequence);
				//this is the server send

				if (OnAckReceived != null)
				{
					OnAckReceived(packet);
				}
				//and then send the next message
				lock (_messageQueueLock)
				{
					SendNextMessage();
				}
			}
			else
			{
				_log.ErrorFormat("MCC received ack message for sequence number {0}, expecting {1}", sequence, packet.SequenceNumber);
			}
		}

		private IMccPacket CreateMCCPacket(byte messageType, int sequence, int packetNumber, int packetTotal, byte[] data)
		{
			return new MCCPacket(data, packetNumber, packetTotal, messageType)
			       	{
			       		iSequenceNumber = sequence,
			       		iUnitId = (uint) _mobileId
			       	};
		}
		#endregion

		#region delegates and events
		public delegate void MccPacketDelegate(IMccPacket packet);
		public event MccPacketDelegate OnAckReceived;
		public event MccPacketDelegate OnRetryFail;

		public delegate void ReceivedDataDelegate(byte[] data, int channel);
		public event ReceivedDataDelegate OnDataReceived; 
		#endregion
	}
}
