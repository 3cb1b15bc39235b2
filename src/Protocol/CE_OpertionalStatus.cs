/*
 * Holds a snapshot of operating state (ignition, motion, battery, GPS antenna, alarm and status
 * bit sets, SIM card and a queue size) and converts it to and from the packet payload. ToStream
 * and Parse use the same field order, so any change must be made to both. The alarm and status
 * words are kept as raw bits. IsAlarmSet and IsStatusSet test single flags, and the Alarms and
 * Statuses properties expand the bits into arrays of the known conditions.
 */
using System;
using MelbeMex.Sys.IO.Nec;
using System.IO;
using System.Collections.Generic;

namespace MelbeMex.Transport.CE.Core.Protocol
{
    public class CE_OpertionalStatus : MelbeMex.Sys.IO.Nec.PrivatePacket
    {
        /// <summary>
        /// Ignition, motion and GPS antenna values are each carried as one byte, so they round-trip
        /// only within 0..255.
        /// </summary>
        private int _ignitionState;
        private int _motionState;
        /// <summary>
        /// Volts as a float; on the wire this is one byte counting tenths of a volt.
        /// </summary>
        private float _battery;
        private int _gpsAntenna;
        private uint _alarm;
        private uint _status;
        private SimCardStatus _simCard;

        private int _iapQueueSize;

        #region Properties

        public int IgnitionState
        {
            get { return _ignitionState; }
            set { _ignitionState = value; }
        }
        public int MotionState
        {
            get { return _motionState; }
            set { _motionState = value; }
        }
        public float Battery
        {
            get { return _battery; }
            set { _battery = value; }
        }
        public int GpsAntenna
        {
            get { return _gpsAntenna; }
            set { _gpsAntenna = value; }
        }
        public uint Alarm
        {
            get { return _alarm; }
            set { _alarm = value; }
        }
        public uint Status
        {
            get { return _status; }
            set { _status = value; }
        }
        public SimCardStatus SimCard
        {
            get { return _simCard; }
            set { _simCard = value; }
        }
        public int IapQueueSize
        {
            get { return _iapQueueSize; }
            set { _iapQueueSize = value; }
        }

        #endregion

        public CE_OpertionalStatus()
            : base((byte)CEPrivateMessageType.CE_OPERATING_STATUS)
        {
        }
        public override void ToStream(Stream stream)
        {
            base.ToStream(stream);
            stream.WriteByte((byte)_ignitionState);
            stream.WriteByte((byte)_motionState);

            // 10x battery voltage
            int battery = (int)(_battery * 10);
            // For example, 12.5 becomes 125. The int cast drops any finer fraction, and the byte
            // cast keeps only the low 8 bits, so only 0 to 25.5 round-trips.
            stream.WriteByte((byte)battery);

            stream.WriteByte((byte)_gpsAntenna);
            // Alarm and status are cast to int and passed to the shared 16-bit helper; Parse
            // mirrors this with Read16BitBigEndianMoreFlag.
            Write16BitBigEndianMoreFlag(stream, (int)_alarm);
            Write16BitBigEndianMoreFlag(stream, (int)_status);

            // SIM card status is written as the low byte of its enum value.
            stream.WriteByte((byte)_simCard);

            // The queue size goes out as a signed 16-bit value, so Parse returns it in the range
            // -32768..32767.
            WriteBigEndian(stream, (short)_iapQueueSize);
        }
        public override void Parse(byte[] data, ref int byteIndex)
        {
            base.Parse(data, ref byteIndex);
            _ignitionState = data[byteIndex++];
            _motionState = data[byteIndex++];
            // Dividing by 10.0 restores volts; for example, 125 becomes 12.5.
            _battery = (float)(data[byteIndex++] / 10.0);
            _gpsAntenna = data[byteIndex++];
            Int32 val32 = 0;
            // val32 is reused for both words; each call overwrites it before the copy into _alarm
            // or _status.
            Read16BitBigEndianMoreFlag(data, ref byteIndex, ref val32);
            _alarm = (uint)val32;
            Read16BitBigEndianMoreFlag(data, ref byteIndex, ref val32);
            _status = (uint)val32;
            _simCard = (SimCardStatus)data[byteIndex++];

            short val16 = 0;
            ReadBigEndian(data, ref byteIndex, ref val16);
            _iapQueueSize = val16;
        }

        public override string ToString()
        {
            return string.Format("Operational status ignition:{0} motion:{1} battery:{2} gps:{3} alarm:{4} status:{5} simcard:{6} iapQ:{7}",
                _ignitionState, _motionState, _battery, _gpsAntenna, _alarm, _status, _simCard, _iapQueueSize);
        }
        public bool IsAlarmSet(AlarmCondition alarm)
        {
            // Returns true when any bit of the given condition is set, so a condition value
            // covering several bits matches if just one of them is on.
            if ((_alarm & (uint)alarm) != 0)
                return true;
            return false;
        }
        public bool IsStatusSet(StatusCondition status)
        {
            if ((_status & (uint)status) != 0)
                return true;
            return false;
        }

        /// <summary>
        /// Checks ten known alarm flags in a fixed order and returns the ones that are set. Bits
        /// outside these flags never appear in the array, and each get builds a new array.
        /// </summary>
        public AlarmCondition[] Alarms
        {
            get
            {
                List<AlarmCondition> alarms = new List<AlarmCondition>();
                if (IsAlarmSet(AlarmCondition.AlarmAccessToData))
                    alarms.Add(AlarmCondition.AlarmAccessToData);
                if (IsAlarmSet(AlarmCondition.AlarmAccessToSoftware))
                    alarms.Add(AlarmCondition.AlarmAccessToSoftware);
                if (IsAlarmSet(AlarmCondition.AlarmCaseIntrustion))
                    alarms.Add(AlarmCondition.AlarmCaseIntrustion);
                if (IsAlarmSet(AlarmCondition.AlarmExtnPwrDisc))
                    alarms.Add(AlarmCondition.AlarmExtnPwrDisc);
                if (IsAlarmSet(AlarmCondition.AlarmExtnPwrDiscIgnOn))
                    alarms.Add(AlarmCondition.AlarmExtnPwrDiscIgnOn);
                if (IsAlarmSet(AlarmCondition.AlarmGpsAntDisc))
                    alarms.Add(AlarmCondition.AlarmGpsAntDisc);
                if (IsAlarmSet(AlarmCondition.AlarmIgnDisc))
                    alarms.Add(AlarmCondition.AlarmIgnDisc);
                if (IsAlarmSet(AlarmCondition.AlarmMovementDisc))
                    alarms.Add(AlarmCondition.AlarmMovementDisc);
                if (IsAlarmSet(AlarmCondition.AlarmMovementIgnOff))
                    alarms.Add(AlarmCondition.AlarmMovementIgnOff);
                if (IsAlarmSet(AlarmCondition.AlarmMovementPwrDisc))
                    alarms.Add(AlarmCondition.AlarmMovementPwrDisc);
                return alarms.ToArray();
            }
        }

        /// <summary>
        /// Works the same way as Alarms, for the five known status flags.
        /// </summary>
        public StatusCondition[] Statuses
        {
            get
            {
                List<StatusCondition> statuses = new List<StatusCondition>();
                if (IsStatusSet(StatusCondition.StatusIOExternalInput1))
                    statuses.Add(StatusCondition.StatusIOExternalInput1);
                if (IsStatusSet(StatusCondition.StatusIOExternalInput2))
                    statuses.Add(StatusCondition.StatusIOExternalInput2);
                if (IsStatusSet(StatusCondition.StatusIOExternalScreenPwrButton))
                    statuses.Add(StatusCondition.StatusIOExternalScreenPwrButton);
                if (IsStatusSet(StatusCondition.StatusMovmentSensor))
                    statuses.Add(StatusCondition.StatusMovmentSensor);
                if (IsStatusSet(StatusCondition.StatusVehicleSpeeding))
                    statuses.Add(StatusCondition.StatusVehicleSpeeding);
                return statuses.ToArray();
            }
        }
    }
}
