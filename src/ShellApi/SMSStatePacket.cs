using System;
using System.Text;
using System.IO;

using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.CE.Core.ShellApi
{
	/// <summary>
	/// Used to send if there is some unread SMS message
	/// </summary>
	public class SMSStatePacket : SegmentLayer
	{
		private const int SmsStateType = 7;
		private const byte StringDelimiter = 18;

		private string _smsSummary;
		private bool _hasUnread;

		/// <summary>
		/// Summary of the available SMS. It can can empty
		/// </summary>
		public string SmsSummary
		{
			get { return _smsSummary; }
			set { _smsSummary = value; }
		}

		/// <summary>
		/// Indicate if there  is Unread messages (in which case the summary will show all Unread messages).
		/// </summary>
		public bool HasUnread
		{
			get { return _hasUnread; }
			set { _hasUnread = value; }
		}

		public SMSStatePacket()
		{
			Version = 1;
			Type = SmsStateType;
		}

		public SMSStatePacket(SegmentLayer segment)
		{
			if (segment.Type != SmsStateType)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.RegisterSmsStateEvent, segment.Type));
			}
			Version = segment.Version;
			Type = SmsStateType;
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
			WriteBool(stream, _hasUnread);
			WriteString(stream, _smsSummary, StringDelimiter);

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
			_hasUnread = ReadBool(Data, ref index);
			_smsSummary = ReadString(Data, ref index, StringDelimiter);
		}
	}
}
