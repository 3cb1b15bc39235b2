using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MelbeMex.Sys.IO.Network
{
	public delegate void ErrorDelegate(object sender, ErrorArgs args);
	public delegate void ReceiveDelegate(object sender, ReceiveArgs args);

	public class ErrorArgs : EventArgs
	{
		public ErrorArgs(Exception cause)
		{
			Cause = cause;
		}

		public Exception Cause { get; private set; }
	}

	public class ReceiveArgs : EventArgs
	{
		public ReceiveArgs(byte[] data, IPEndPoint endPoint)
		{
			Data = data;
			EndPoint = endPoint;
		}

		public byte[] Data { get; private set; }
		/// <summary>
		/// Where the datagram came from.
		/// </summary>
		public IPEndPoint EndPoint { get; private set; }
	}

	/// <summary>
	/// Receives the datagrams of a UdpClient on its own thread and raises Received for each one,
	/// Error for a failure. Dispose stops it and closes the UdpClient.
	/// </summary>
	public class UdpMonitor : IDisposable
	{
		private readonly UdpClient _client;
		private volatile bool _disposed;

		public event ErrorDelegate Error;
		public event ReceiveDelegate Received;

		public UdpMonitor(UdpClient client)
		{
			_client = client;
		}

		public void Start()
		{
			Thread thread = new Thread(Run);
			thread.IsBackground = true;
			thread.Name = "UdpMonitor";
			thread.Start();
		}

		public void Dispose()
		{
			_disposed = true;
			_client.Close();
		}

		private void Run()
		{
			while (!_disposed)
			{
				try
				{
					IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
					byte[] data = _client.Receive(ref endPoint);
					ReceiveDelegate received = Received;
					if (received != null)
						received(this, new ReceiveArgs(data, endPoint));
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				catch (Exception ex)
				{
					ErrorDelegate error = Error;
					if (!_disposed && error != null)
						error(this, new ErrorArgs(ex));
				}
			}
		}
	}
}
