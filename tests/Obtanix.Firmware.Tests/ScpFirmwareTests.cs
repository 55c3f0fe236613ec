/*
 * Tests ScpFirmware on a script written to a temporary file, either raw or behind a
 * FormattedStream header. They cover its properties, the device calls Load makes through
 * RecordingLoader, a failure part-way through a load, and the refusal of an invalid script.
 */
using System;
using System.IO;
using System.Text;
using Obtanix.Utility;
using Xunit;

namespace Obtanix.Firmware.Tests
{
    public class ScpFirmwareTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the file; xUnit makes a new instance per test, so each test gets
        /// its own path, which Dispose deletes.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        private void WriteFile(string script, bool wrapped)
        {
            using (Stream stream = File.Create(_path))
            {
                // Wrapping puts the 8-byte header (format type, version 3) before the script; the
                // theory expects the same result either way.
                var target = wrapped ? new FormattedStream(stream, FormattedStream.FormatTypes.WirelessApplication, 3) : stream;
                target.Write(Encoding.ASCII.GetBytes(script));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LoadSendsEachBeginAndWriteToTheLoader(bool wrapped)
        {
            WriteFile(ScpTests.Sample, wrapped);
            var loader = new RecordingLoader();
            using (var firmware = new ScpFirmware(_path))
            {
                loader.Firmware = firmware;
                Assert.Equal("Sid 7 A", firmware.SidId);
                Assert.True(firmware.IsCompatible("Prod X"));
                // Platform ids compare case-sensitively.
                Assert.False(firmware.IsCompatible("prod x"));
                // 5 is the sum of the WRITE counts 2 + 2 + 1.
                Assert.Equal(5, firmware.TotalApplicationBytes);

                firmware.Load(loader);
            }

            // Each BEGIN becomes a Prepare with its range, each WRITE a Write of its byte count,
            // and END a Finish.
            Assert.Equal(new[] { "Prepare 1000 1FFF", "Write 1000 2", "Write 1002 4", "Prepare 2000 20FF",
                "Write 2000 5", "Finish" }, loader.Calls);
        }

        [Fact]
        public void ALoadThatBreaksMidwaySignalsFailure()
        {
            WriteFile(ScpTests.Sample, false);
            // 0x1002 is the address of the second WRITE.
            var loader = new RecordingLoader { FailAt = 0x1002 };
            using (var firmware = new ScpFirmware(_path))
            {
                loader.Firmware = firmware;
                firmware.Load(loader);
            }

            // The throw at 0x1002 stops the load: no later Write, Prepare or Finish follows, only
            // SignalFailed.
            Assert.Equal(new[] { "Prepare 1000 1FFF", "Write 1000 2", "Failed" }, loader.Calls);
        }

        [Fact]
        public void AnInvalidFileIsRefused()
        {
            // Has no BEGIN before its WRITE.
            WriteFile("PRODUCT P\nWRITE 1000 1 01\nEND\n", false);

            Assert.Throws<FormatException>(() => new ScpFirmware(_path));
        }
    }
}
