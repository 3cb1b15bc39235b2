/*
 * Stores one 32-bit revision number per software component, indexed by OneVersionIndex, and reads
 * or writes them in index order after the base fields. Equals compares the revisions slot by slot.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.CE.Core.Protocol
{
	public class CE_VERSION_INFO : BaseStructData
	{
        public enum OneVersionIndex
        {
            NEC = 0,
            WinCE,
            M16,
            Count
        };
        public struct OneVersion
        {
            public UInt32 Revision;
            public override string ToString()
            {
                return string.Format("{0}", Revision);
            }
            public bool Equals(OneVersion compare)
            {
                if (this.Revision != compare.Revision)
                    return false;
                return true;
            }
        }
		public CE_VERSION_INFO() : base (CEPrivateMessageType.CE_VERSION_INFO)
		{
		}
		protected CE_VERSION_INFO(CEPrivateMessageType messageType) : base(messageType)
		{
		}

        /// <summary>
        /// The Count member sizes this array at three slots, for NEC, WinCE and M16. Parse and
        /// ToStream loop over the array's actual length, so an array assigned through Software
        /// changes how many revisions are read and written.
        /// </summary>
        private OneVersion[] _software = new OneVersion[(int)OneVersionIndex.Count];
        public OneVersion[] Software { set { _software = value; } }
        public OneVersion GetSoftware(OneVersionIndex index)
        {
            return _software[(int)index];
        }
        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            for (int i = 0; i < _software.Length; i++)
                ReadBigEndian(data, ref byteIndex, ref _software[i].Revision);
        }
        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);
            for (int i = 0; i < _software.Length; i++)
                WriteBigEndian(stream, _software[i].Revision);
        }
        /// <summary>
        /// Walks this instance's array and fetches the same index from compare. compare must be
        /// non-null and hold at least as many entries, or GetSoftware throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool Equals(CE_VERSION_INFO compare)
        {
            for (int i = 0; i < _software.Length; i++)
                if (_software[i].Equals(compare.GetSoftware((OneVersionIndex)i)) == false )
                    return false;
            return true;
        }
	}
}
