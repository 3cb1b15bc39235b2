using System;

namespace MelbeMex.Transport.CE.Core
{
	/// <summary>
	/// Raised by Dispatch when no handler is registered and raising is enabled.
	/// </summary>
	public class PacketDispatcherException : System.ApplicationException
	{
		public PacketDispatcherException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public PacketDispatcherException(string message) : base(message)
		{
		}
	}
}
