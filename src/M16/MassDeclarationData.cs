using System;
using System.Collections.Generic;
using log4net;
using MelbeMex.Sys.IO;
using MelbeMex.Transport.CE.Core.Protocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Sys;

using MelbeMex.Transport.CE.API;
using MelbeMex.Transport.CE.API.Enum;
using MelbeMex.Transport.CE.API.Exceptions;

namespace MelbeMex.Transport.CE.Core.M16
{
    /// <summary>
    /// Builds the outgoing mass declaration payload; fields are plain public values and only
    /// serialised when Payload is read.
    /// </summary>
    public class MassDeclarationData
    {
        /// <summary>
        /// Values are cast straight to one byte on the wire, so reordering or inserting members
        /// changes what the receiver sees.
        /// </summary>
        public enum ScaleType
        {
            Manual,
            LoadSMART,
            Tramanco,
            LoadMan,
            LoadMaxx
        }

        public enum ScaleState
        {
            OK
        }

        /// <summary>
        /// Each member is written as its ordinal byte, so new members must be appended; inserting
        /// one shifts every later code.
        /// </summary>
        public enum SectionType
        {
            NO_SECTION, //no section
            PRIME_1_1, PRIME_1_2, //base models
            RIGID_1_1, RIGID_1_2, RIGID_1_3, RIGID_2_2, RIGID_2_3, ////rigid models
            PIG_1, PIG_2, PIG_3, // Pig models
            DOG_1_1, DOG_1_2, DOG_2_2, //Dog-Trailer models
            SEMI_1, SEMI_2, SEMI_3, //Semi-trailer models
            SEMI_2_5TH_WHEEL, SEMI_3_5TH_WHEEL, // M16F change for section 3 when in 2 5th wheel models
            DOLLY_2, DOLLY_3, //Dolly models

            UNKNOWN,//mostly mass below 0.5 MT (below SA H/W limit)
            SEMI_4_5TH_WHEEL, //section 4 as 5th wheel in semi-trailer model
            SEMI_4,//section 4 as axle in semi trailer model
            PRIME_2_2, // rigid 4 models
            DOG_2_3, DOG_3_3, DOG_3_4, DOLLY_1, // dog 4, 5, 6 and dolly 3 models
            PRIME_1_1_COMBINED, // base 3 models
            PRIME_1_2_COMBINED, // rigid 5 models
            PRIME_2_2_COMBINED, //  w/ copmbined axle groups
        }

        public struct AxleGroupMass
        {
            public double MassAxleGroup;
            public MassDeclarationData.SectionType AxleGroupType;
        }

        public MassDeclarationData.ScaleType ScalesType;
        public MassDeclarationData.ScaleState ScalesState;
        public float TotalMass;
        public List<MassDeclarationData.AxleGroupMass> AxleGroups;
        public string TicketId;
        public int LegId;
        public int MassSchemeItemID;
        public bool OverWeight;

        /// <summary>
        /// Layout is scale type, state, total mass, section count, then per section mass and type,
        /// then leg, scheme item, overweight flag and ticket.
        /// </summary>
        public byte[] Payload
        {
            get
            {
                ByteStreamWriter stream = new ByteStreamWriter();

                // ScaleDB packet #1:- Scales Type (1byte) + Scales Status (1 byte) + Total Mass (4 bytes) + No of Linehaul sections (1 byte) + [Mass (4 bytes) + indexLinehaulSection (1byte)]*NoSections
                stream.WriteByte((byte)ScalesType);
                stream.WriteByte((byte)ScalesState);

                stream.Write4ByteInteger(ConvertToInt(TotalMass)); // Unsigned
                // The count is truncated to one byte, so more than 255 axle groups would wrap
                // while every group is still written.
                stream.WriteByte((byte)AxleGroups.Count);

                foreach (AxleGroupMass massAxleGroup in AxleGroups)
                {
                    stream.Write4ByteInteger(ConvertToInt(massAxleGroup.MassAxleGroup)); // Unsigned
                    stream.WriteByte((byte)massAxleGroup.AxleGroupType);
                }

                //packet #2 Leg ID (4 bytes) + Mass Scheme Item ID (4 bytes) + OverWeight (1 byte) + Ticket Id(variable)
                stream.Write4ByteInteger(LegId);
                stream.Write4ByteInteger(MassSchemeItemID);
                stream.WriteByte(OverWeight ? (byte)1 : (byte)0);
                // The ticket is terminated by byte 0x12 rather than a length prefix.
                stream.WriteASCIIStringDelimited(TicketId, -1, (byte)0x12);

                return stream.ToByteArray();
            }
        }

        public MassDeclarationData() { AxleGroups = new List<AxleGroupMass>(); }

        /// <summary>
        /// Converts tonnes to hundredths, rounding to the nearest: 12.345 becomes (12.35) * 100 =
        /// 1235. Values beyond about 21 million tonnes overflow int.
        /// </summary>
        private int ConvertToInt(double mass) { return (int)((mass + 0.005) * 100); }
    }
}
