using System;
using System.Drawing;
using MelbeMex.Transport.CE.Core;
using MelbeMex.Transport.CE.Core.IO;

class Program
{
    static void Main()
    {
        // Packed 32-bit date with 4 custom bits, and back
        int bits = DateTimeEncoder.Compress(new DateTime(2024, 3, 17, 13, 45, 0), 5);
        int custom = 0;
        DateTime when = DateTimeEncoder.Decompress((uint)bits, ref custom);
        Console.WriteLine("{0:yyyy-MM-dd HH:mm} custom {1}", when, custom);

        // Friendly formats through string.Format
        FriendlyFormatter.AddFormatReplacer("hex", "X4");
        Console.WriteLine(string.Format(new FriendlyFormatter(), "{0:distance}, {1:seconds_duration}, {2:minutes_duration}, {3:hex}",
            1500, 3725, 130, 255));

        // Enum member by name
        Console.WriteLine(EnumHelper.Parse(typeof(DayOfWeek), "friday", true));

        // IDP modem frame: encode it, then parse it back byte by byte
        byte[] frame = new IDPGeneralPacket(IDPGeneralPacket.IDP_PACKETTYPE_DATA, new byte[] { 1, 2, 3 }).Encode();
        IDPPacketParser parser = new IDPPacketParser();
        foreach (byte b in frame)
        {
            if (parser.AddByte(b) == IDPPacketParser.AddByteResult.PacketReady)
            {
                IDPGeneralPacket packet = parser.LastPacket;
                Console.WriteLine("{0}-byte frame: type '{1}', {2} payload bytes", frame.Length, (char)packet.PacketType, packet.PayloadLength);
            }
        }

        // Utility helpers
        Console.WriteLine("{0}  BSB {1}  {2:0} m  {3}", Utility.IPEndPointParse("4001"), Utility.FormattedBSB("12345"),
            Utility.DistanceBetweenPoints(-27.47, 153.02, -33.87, 151.21), Utility.Bit.ToStringBin(Utility.Bit.SetOn(0, (BitFlag)5)));

        // Colour luminance, id/name pairs, object counts
        Console.WriteLine("{0}  {1}  {2}", ColorHelper.GetLuminance(Color.Orange), new NameIdPair(7, "Depot"),
            LifeTraceableObject.GetCountsAsString());

        // .dat file beside the program: a version line, then values split by '|'
        using (WriteDatFile dat = new WriteDatFile("Example.dat", 1))
        {
            dat.Write(12);
            dat.WriteSplitChar('|');
            dat.Write("two\nlines");
        }
        using (ReadDatFile dat = new ReadDatFile("Example.dat", true))
        {
            dat.SplitNextLine('|', 2);
            Console.WriteLine("version {0}: {1} {2}", dat.VersionNumber, dat.ReadNextSplitAsInt(), dat.ReadNextSplitAsString());
        }
    }
}
