using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Obtanix.Utility;
using Xunit;

#pragma warning disable SYSLIB0011, SYSLIB0050, SYSLIB0051

namespace Obtanix.Firmware.Tests
{
    public class WAppTests : IDisposable
    {
        private readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        /// <summary>
        /// The soft-boot block is 3 bytes at 0x100; the application blocks cover 4000–4001,
        /// 4002–4004 and 5000, six bytes in all, with the first two adjoining.
        /// </summary>
        public static WAppFirmware Sample()
        {
            return new WAppFirmware("Sid W", new[] { "P1", "P2" },
                new WAppFirmware.DataBlock(0x100, new byte[] { 1, 2, 3 }),
                new[]
                {
                    new WAppFirmware.DataBlock(0x4000, new byte[] { 0x41, 0x42 }),
                    new WAppFirmware.DataBlock(0x4002, new byte[] { 0x43, 0x00, 0x09 }),
                    new WAppFirmware.DataBlock(0x5000, new byte[] { 0x07 })
                });
        }

        /// <summary>
        /// Stores the platform id the way files did before the list existed.
        /// </summary>
        [Serializable]
        private sealed class OlderFirmware : ISerializable
        {
            /// <summary>
            /// SetType makes the formatter record this object as a WAppFirmware, so Open
            /// deserializes one. The single _platformId string, in place of a list, is the shape
            /// the test expects still to open.
            /// </summary>
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.SetType(typeof(WAppFirmware));
                info.AddValue("_sidId", "Old");
                info.AddValue("_platformId", "P9");
                // The block at 0x10 holds 5A then a zero terminator, which reads back as Z.
                info.AddValue("_applicationDataBlocks", new[] { new WAppFirmware.DataBlock(0x10, new byte[] { 0x5A, 0 }) });
                info.AddValue("_softBootDataBlock", new WAppFirmware.DataBlock(0, new byte[] { 1 }));
            }
        }

        private void WriteFile(FormattedStream.FormatTypes formatType, int version, object graph)
        {
            using (var stream = File.Create(_path))
            {
                // The FormattedStream constructor writes the header, then Serialize writes the
                // graph after it.
                new BinaryFormatter().Serialize(new FormattedStream(stream, formatType, version), graph);
            }
        }

        [Fact]
        public void LoadSendsTheSoftBootThenEachBlock()
        {
            var firmware = Sample();
            var loader = new RecordingLoader { Firmware = firmware };

            // Loading twice checks that a finished load can start again; the expected calls simply
            // repeat.
            firmware.Load(loader);
            firmware.Load(loader);

            // The soft-boot block is written and started before any application block, and Finish
            // follows the last one.
            var calls = new[] { "Prepare 4000 4006", "SoftBoot 100 3", "StartSoftBoot", "Write 4000 2",
                "Write 4002 3", "Write 5000 1", "Finish" };
            Assert.Equal(calls.Concat(calls), loader.Calls);
            Assert.True(firmware.IsCompatible("P1") && firmware.IsCompatible("P2"));
            Assert.False(firmware.IsCompatible("P3"));
            // Outside a load, PrepareFinished throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => firmware.PrepareFinished());
        }

        [Fact]
        public void FirmwareReadsAndPatchesAcrossFollowingBlocks()
        {
            var firmware = Sample();

            // The patch starts at 4001 in the first block and carries into 4002 in the second,
            // replacing 42 and 43.
            firmware.SetData(0x4001, new byte[] { 0x61, 0x62 });

            Assert.Equal(new byte[] { 0x41, 0x61, 0x62, 0x00 }, firmware.GetData(0x4000, 4));
            // The zero at 4003 ends the three patched characters.
            Assert.Equal("Aab", firmware.GetNullTerminatedAscii(0x4000, 3));
        }

        [Fact]
        public void FirmwareRefusesGapsUnknownAddressesAndLongStrings()
        {
            var firmware = Sample();

            // 4004 is the last byte of the second block, and 4005 lies in no block; the same span
            // is refused for SetData.
            Assert.Throws<ArgumentException>(() => firmware.GetData(0x4004, 2));
            Assert.Throws<ArgumentException>(() => firmware.SetData(0x4004, new byte[] { 1, 2 }));
            // 0x100 holds the soft-boot block, yet GetData refuses it, so reads cover application
            // blocks only.
            Assert.Throws<ArgumentException>(() => firmware.GetData(0x100, 1));
            // The byte after the two characters, at 4002, is 43, not zero.
            Assert.Throws<ArgumentException>(() => firmware.GetNullTerminatedAscii(0x4000, 2));
        }

        [Fact]
        public void SavedDocumentOpensWithTheSameFirmware()
        {
            using (var stream = File.Create(_path))
            {
                new WAppDocument(_path, Sample()).Save(stream);
            }

            Assert.True(WAppDocument.IsValidWAppDocument(_path));
            var document = WAppDocument.Open(_path);
            Assert.Equal("Sid W", document.Firmware.SidId);
            Assert.True(document.Firmware.IsCompatible("P2"));
            // Six application bytes (2 + 3 + 1) and three soft-boot bytes survive the round trip.
            Assert.Equal((6, 3), (document.Firmware.TotalApplicationBytes, document.Firmware.TotalSoftBootBytes));
            Assert.Equal(new byte[] { 0x41, 0x42, 0x43 }, document.Firmware.GetData(0x4000, 3));
            // The document reads strings directly and matches the firmware's data.
            Assert.Equal("ABC", document.GetNullTerminatedAscii(0x4000, 3));
        }

        [Fact]
        public void AnOlderFileWithASinglePlatformIdOpens()
        {
            // Version 2 with the older shape opens, while version 4 is refused below.
            WriteFile(FormattedStream.FormatTypes.WirelessApplication, 2, new OlderFirmware());

            var firmware = WAppDocument.Open(_path).Firmware;

            Assert.Equal("Old", firmware.SidId);
            Assert.True(firmware.IsCompatible("P9"));
            Assert.Equal("Z", firmware.GetNullTerminatedAscii(0x10, 1));
        }

        [Theory]
        [InlineData(FormattedStream.FormatTypes.WirelessApplication, 4)]
        [InlineData((FormattedStream.FormatTypes)2, 3)]
        public void AnotherVersionOrFormatTypeIsRefused(FormattedStream.FormatTypes formatType, int version)
        {
            WriteFile(formatType, version, Sample());

            Assert.False(WAppDocument.IsValidWAppDocument(_path));
            Assert.Throws<FormatException>(() => WAppDocument.Open(_path));
        }

        [Fact]
        public void AForeignTypeInTheGraphIsRefused()
        {
            // The header is correct but the graph is a System.Version, which Open refuses with
            // SerializationException.
            WriteFile(FormattedStream.FormatTypes.WirelessApplication, 3, new Version(1, 0));

            Assert.Throws<SerializationException>(() => WAppDocument.Open(_path));
        }
    }
}
