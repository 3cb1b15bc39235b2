/*
 * Pairs a scanned bar code's raw bytes with the GPS position passed with it, decoding the bytes as
 * ASCII once in the constructor.
 */
using System;
using System.Text;

using MelbeMex.Sys.GPS;

namespace MelbeMex.Transport.CE.Core.Services
{
    public class BarCode
    {
        private byte[] _rawData;
        private string _barCode;
        private GPRMCPosition _gpsPosition = null;

        public byte[] RawData
        {
            get { return _rawData; }
        }

        public string BarCodeString
        {
            get { return _barCode; }
        }

        public GPRMCPosition GpsPosition
        {
            get { return _gpsPosition; }
        }

        public BarCode(byte[] rawData, GPRMCPosition gpsPosition)
        {
            _rawData = rawData;
            _gpsPosition = gpsPosition;
            // Trim removes leading and trailing whitespace, so a trailing space or line break is
            // dropped from the string but kept in RawData.
            _barCode = Encoding.ASCII.GetString(_rawData, 0, _rawData.Length).Trim();
        }
    }
}
