/*
 * Carries a list of numbered comment descriptions together with an identifier string and a spec
 * version string. Parse reads the two strings, then a one-byte item count, then that many
 * code-plus-description pairs into a new keyed collection. ToStream writes the same sequence back,
 * and writes a zero count when no collection is set. Items cannot change once built, and the
 * collection indexes them by their comment code.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace MelbeMex.Transport.CE.Core.Protocol
{
	public class CE_IAP_SD_COMMENT_UPDATE : BaseStructData
	{
        /// <summary>
        /// Immutable pair of a comment code and its description; the constructor fixes both values.
        /// </summary>
        [Serializable]
        public class CommentCodeItem
        {
            private readonly int _commentCode;
            private readonly string _commentDescription;
            public CommentCodeItem(int commentCode, string commentDescription)
            {
                _commentCode = commentCode;
                _commentDescription = commentDescription;
            }
            public int CommentCode
            {
                get
                {
                    return _commentCode;
                }
            }
            public string CommentDescription
            {
                get
                {
                    return _commentDescription;
                }
            }
            public override string ToString()
            {
                return string.Format("CommentCode: {0}, CommentDescription: {1}", _commentCode, _commentDescription);
            }
        }
        /// <summary>
        /// Items are looked up by CommentCode, so two items with the same code cannot coexist:
        /// KeyedCollection.Add throws ArgumentException on a duplicate key, which also makes Parse
        /// fail on a repeated code.
        /// </summary>
        public class CommentCodeCollection : KeyedCollection<int, CommentCodeItem>
        {
            protected override int GetKeyForItem(CommentCodeItem item)
            {
                return item.CommentCode;
            }
        }
		public CE_IAP_SD_COMMENT_UPDATE() : base (CEPrivateMessageType.CE_IAP_SD_COMMENT_UPDATE)
		{
		}

		protected CE_IAP_SD_COMMENT_UPDATE(CEPrivateMessageType messageType) : base(messageType)
		{
		}

        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);

            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IVUID, 12);
            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _specVersion, 4);


            // The count is a single byte, so at most 255 items can be declared; a count of zero
            // leaves the new collection empty.
            byte commentCodeCount = 0;
            ReadBigEndian(data, ref byteIndex, ref commentCodeCount);

            // Every Parse replaces any earlier collection with a new one, so items never build up
            // across calls.
            _commentCodeItemList = new CommentCodeCollection();
            for (int i = 1; i <= commentCodeCount; i++)
            {
                // Each code is read as one byte, so parsed codes are always in 0..255 even though
                // the item stores an int.
                byte commentCode = 0;
                ReadBigEndian(data, ref byteIndex, ref commentCode);

                string commentDesc = "";
                
                ReadBigEndianMaxLengthString(data, ref byteIndex, ref commentDesc, 51, 10);

                var commentCodeItem = new CommentCodeItem(commentCode, commentDesc);
                _commentCodeItemList.Add(commentCodeItem);
            }

        }

        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);

            WriteBigEndianFixedLengthString(stream, _IVUID, 13, 32);
            WriteBigEndianFixedLengthString(stream, _specVersion, 5, 32);

            // A null collection is written as a zero count with no items, and Parse reads that
            // back as an empty collection rather than null.
            if (_commentCodeItemList == null)
            {
                WriteBigEndian(stream, Convert.ToByte(0));
            }
            else
            {
                // Only the low 8 bits of the count and of each code are kept; for example a code
                // of 300 becomes 300 & 0xff = 44. Values must stay within 0..255 to round-trip.
                WriteBigEndian(stream, Convert.ToByte(_commentCodeItemList.Count & 0xff));
                foreach (var item in _commentCodeItemList)
                {
                    WriteBigEndian(stream, Convert.ToByte(item.CommentCode & 0xff));
                    WriteBigEndianMaxLengthString(stream, item.CommentDescription, 51, 10);
                }
            }
        }

		public override string ToString()
		{
		    string commentCodeItems = "";
            if (_commentCodeItemList != null)
            {
                foreach (var item in _commentCodeItemList)
                {
                    // An apostrophe follows each item's text, including the last one.
                    commentCodeItems += item.ToString() + "'";
                }
            }
            
            return String.Format("IVUID: {0}, SpecVersion: {1}, CommentCodeItemList: {2}", _IVUID,_specVersion,commentCodeItems);
		}

	    private string _IVUID;
        public string IVUID
        {
            get { return _IVUID; }
            set { _IVUID = value; }
        }

        private string _specVersion;
        public string SpecVersion
        {
            get { return _specVersion; }
            set { _specVersion = value; }
        }

        private CommentCodeCollection _commentCodeItemList;
        public CommentCodeCollection CommentCodeItemList
        {
            get { return _commentCodeItemList; }
            set { _commentCodeItemList = value; }
        }
	}

}
