using System;
using System.Collections;

using log4net;

using MelbeMex.Sys.IO.Nec;

namespace MelbeMex.Transport.CE.Core
{
	
	/// <summary>
	/// Standard and private message types are keyed by their byte value in one table, so two types
	/// with equal byte values share the same handler chain.
	/// </summary>
	public class PacketDispatcher
	{
        protected static ILog _log = log4net.LogManager.GetLogger(typeof(PacketDispatcher));
        /// <summary>
        /// These flags are read once at type initialisation, so later changes to the logger level
        /// are not seen.
        /// </summary>
        protected static readonly bool _logIsDebugEnabled = _log.IsDebugEnabled;
        protected static readonly bool _logIsErrorEnabled = _log.IsErrorEnabled;
        protected static readonly bool _logIsFatalEnabled = _log.IsFatalEnabled;
        protected static readonly bool _logIsInfoEnabled = _log.IsInfoEnabled;
        protected static readonly bool _logIsWarnEnabled = _log.IsWarnEnabled;

        private string _name;
        private bool _throwOnMissingHandler;

        /// <summary>
        /// Defaults to raising an error when a packet has no handler.
        /// </summary>
        public PacketDispatcher(string name)
            : this(name, true)
        {
        }

        private Hashtable _handlers = new Hashtable();

        public PacketDispatcher(string name, bool throwOnMissingHandler)
        {
            _name = name;
            _throwOnMissingHandler = throwOnMissingHandler;
        }

		protected void addHandler(byte messageType, PacketHandler packetHandler)
		{
			// Keys are boxed bytes, and the Hashtable indexer yields null for an absent key. A
			// different key type would never match.
			PacketHandler callbackHandler = (PacketHandler) _handlers[ messageType ];
			if (callbackHandler == null)
			{
				callbackHandler = packetHandler;
			}
			else
			{
				// Delegate combination runs handlers in the order added. Adding the same handler
				// twice runs it twice.
				callbackHandler += packetHandler;
			}
			_handlers[messageType] = callbackHandler;
		}

		public void AddHandler(MessageType messageType, PacketHandler packetHandler)
		{
			addHandler((byte) messageType, packetHandler);
		}

		public void AddHandler(CEPrivateMessageType messageType, PacketHandler packetHandler)
		{
			addHandler((byte) messageType, packetHandler);
		}

		public void AddHandler(NECPrivateMessageType messageType, PacketHandler packetHandler)
		{
			addHandler((byte) messageType, packetHandler);
		}

		public void Dispatch(MessageType command, NECPacket necPacket, ref bool handled)
		{
			PacketHandler packetHandler = (PacketHandler) _handlers[ (byte) command ];
			if (packetHandler != null)
			{
				// Each chained handler sees the handled value left by the one before. A throwing
				// handler stops the rest.
				packetHandler (necPacket, ref handled);
			}
			else
			{
                // When not raising, the handled flag is left unchanged.
                if (_throwOnMissingHandler)
                {
                    throw new PacketDispatcherException(string.Format("'{0}' Packet Handler not found for Message Type {1}", 
                        _name, command.ToString()));
                }
			}
		}

		public void Dispatch(CEPrivateMessageType command, NECPacket necPacket, ref bool handled)
		{
			PacketHandler packetHandler = (PacketHandler) _handlers[ (byte) command ];
			if (packetHandler != null)
			{
				packetHandler (necPacket, ref handled);
			}
			else
			{
                if (_throwOnMissingHandler)
                {
                    throw new PacketDispatcherException(string.Format("'{0}' Packet Handler not found for Message Type {1}",
                        _name, command.ToString()));
			    }
            }
		}

		public void Dispatch(NECPrivateMessageType command, NECPacket necPacket, ref bool handled)
		{
			PacketHandler packetHandler = (PacketHandler) _handlers[ (byte) command ];
			if (packetHandler != null)
			{
				packetHandler (necPacket, ref handled);
			}
			else
			{
                if (_throwOnMissingHandler)
                {
                    throw new PacketDispatcherException(string.Format("'{0}' Packet Handler not found for Message Type {1}",
                        _name, command.ToString()));
                }
            }
		}
	}
}
