using System;
using System.Text;
using System.IO;

using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
	/// <summary>
	/// Used to start a navigation to a position
	/// </summary>
	public class StartNavigationPacket : SegmentLayer
	{
		private const byte StringDelimiter = 18;

		private float _latitude;
		/// <summary>
		/// The latitude of the position to go to
		/// </summary>
		public float Latitude
		{
			get { return _latitude; }
			set { _latitude = value; }
		}

		private float _longitude;
		/// <summary>
		/// The longitude of the position to go to
		/// </summary>
		public float Longitude
		{
			get { return _longitude; }
			set { _longitude = value; }
		}

		private string _name;
		/// <summary>
		/// The (optional) name of the position to go to.
		/// </summary>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public StartNavigationPacket()
		{
			Version = 1;
			Type = (int)ShellApiCommandTypes.StartNavigation;
		}

		public StartNavigationPacket(SegmentLayer segment)
		{
			if (segment.Type != (int)ShellApiCommandTypes.StartNavigation)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.StartNavigation, segment.Type));
			}
			Version = segment.Version;
			Type = (int)ShellApiCommandTypes.StartNavigation;
			Data = segment.Data;
			DecodeData();
		}
		/// <summary>
		/// Returns the data that is sent to the recipient
		/// </summary>
		/// <returns></returns>
		public override byte[] GetBytes()
		{
			// first make the data
			MemoryStream stream = new MemoryStream();
			Write4ByteUInteger(stream, ConvLatLon(_latitude));
			Write4ByteUInteger(stream, ConvLatLon(_longitude));
			WriteString(stream, _name, StringDelimiter);

			Data = stream.ToArray();
			stream.Close();

			return base.GetBytes();
		}

		/// <summary>
		/// Decode the packet
		/// </summary>
		/// <param name="payload"></param>
		/// <returns></returns>
		public override int Decode(byte[] payload)
		{
			int result =  base.Decode(payload);
			DecodeData();
			return result;
		}

		private void DecodeData()
		{
			int index = 0;
			_latitude = ConvLatLon(Read4ByteUInteger(Data, ref index));
			_longitude = ConvLatLon(Read4ByteUInteger(Data, ref index));
			_name = ReadString(Data, ref index, StringDelimiter);
		}

		/// <summary>
		/// This will convert a uint position into a float latitude or longitude
		/// </summary>
		/// <param name="uiLatLon"></param>
		/// <returns></returns>
		protected float ConvLatLon(uint uiLatLon)
		{
			uint uiBaseData = 0;
			double dLatLon = 0;
			bool isMinus = false;

			if ((uiLatLon & 0x10000000) == 0x10000000)
			{
				uiBaseData = uiLatLon - 0x10000000;
				isMinus = true;
			}
			else
			{
				uiBaseData = uiLatLon;
			}

			dLatLon = Convert.ToDouble(uiBaseData) / 600000.0;
			if (isMinus)
			{
				dLatLon = dLatLon * (-1);
			}
			return (float)dLatLon;
		}

		protected uint ConvLatLon(float dLatLon)
		{
			uint uiLatLon = 0;

			if (dLatLon < 0)
			{
				uiLatLon = Convert.ToUInt32((dLatLon * (-1)) * 600000f);
				uiLatLon += 0x10000000;
			}
			else
			{
				uiLatLon = Convert.ToUInt32(dLatLon * 600000f);
			}
			return uiLatLon;
		}
	}
}
