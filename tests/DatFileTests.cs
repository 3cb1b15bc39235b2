using System;
using System.IO;
using MelbeMex.Transport.CE.Core.IO;
using Xunit;

namespace MelbeMex.Transport.CE.Core.Tests
{
    public class DatFileTests
    {
        [Fact]
        public void DatFileWritesAndReadsBack()
        {
            const string name = "DatFileTests.dat"; // a bare name lives beside the program
            using (WriteDatFile dat = new WriteDatFile(name, 3))
            {
                dat.Write(12);
                dat.WriteSplitChar('|');
                dat.Write(true);
                dat.WriteSplitChar('|');
                dat.Write("two\r\nlines\nhere");
                dat.WriteSplitChar('|');
                dat.Write(-0.25);
                dat.WriteSplitChar('|');
                dat.Write('x');
                dat.WriteNewLine();
                dat.Write(2.5);
                dat.WriteNewLine();
                dat.Write("2024-03-17 13:45");
            }
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            Assert.StartsWith("3" + Environment.NewLine + "12|True|two%NewLine%lines%NewLine%here|", File.ReadAllText(path));
            Assert.True(ReadDatFile.FileExists(name));
            using (ReadDatFile dat = new ReadDatFile(name, true))
            {
                Assert.Equal(3, dat.VersionNumber);
                Assert.Equal(5, dat.SplitNextLine('|', -1).Length);
                Assert.Equal(12, dat.ReadNextSplitAsInt());
                Assert.True(dat.ReadNextSplitAsBool());
                Assert.Equal("two\nlines\nhere", dat.ReadNextSplitAsString());
                Assert.Equal(-0.25, dat.ReadNextSplitAsDouble());
                Assert.Equal('x', dat.ReadNextSplitAsChar());
                Assert.False(dat.HasAnotherSplit());
                Assert.Throws<IOException>(() => dat.ReadNextSplitAsInt());
                Assert.Equal(2.5, dat.ReadNextLineAsDouble());
                Assert.Equal(new DateTime(2024, 3, 17, 13, 45, 0), dat.ReadNextLineAsDateTime("yyyy-MM-dd HH:mm"));
                Assert.Throws<IOException>(() => dat.ReadNextLineAsInt());
            }
            File.Delete(path);
        }

        [Fact]
        public void DatFileRejectsMissingFilesAndWrongSplitCounts()
        {
            Assert.False(ReadDatFile.FileExists("DatFileTests.missing.dat"));
            Assert.Throws<IOException>(() => new ReadDatFile("DatFileTests.missing.dat", false));
            string path = Path.Combine(Path.GetTempPath(), "DatFileTests." + Guid.NewGuid() + ".dat");
            File.WriteAllText(path, "1\n1|2|3\n");
            using (ReadDatFile dat = new ReadDatFile(path, true))
            {
                IOException error = Assert.Throws<IOException>(() => dat.SplitNextLine('|', 2));
                Assert.Contains("expected: 2", error.Message);
            }
            File.WriteAllText(path, "v1\n");
            Assert.Throws<IOException>(() => new ReadDatFile(path, true));
            File.Delete(path);
        }
    }
}
