/*
 * Tests three readers of SCP scripts held as in-memory ASCII text. ScpParser reports each command
 * to a listener and returns false on an unknown command or a bad number. ScpValidator checks
 * command order, address ranges and the closing END, and totals the written bytes. ScpDocument
 * holds the script and serves reads by address. Sample is shared with ScpFirmwareTests; it mixes
 * LF and CRLF line ends and has a WRITE whose bytes continue on the next line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace Obtanix.Firmware.Tests
{
    public class ScpTests
    {
        public const string Sample =
            "SIDIDENTIFIER Sid 7 A\n" +
            "PRODUCT Prod X\r\n" +
            "BEGIN 1000 1FFF\n" +
            "WRITE 1000 2 41 42\n" +
            "WRITE 1002 2\n43 00\n" +
            "BEGIN 2000 20FF\n" +
            "WRITE 2000 1 7E\n" +
            "END\n";

        /// <summary>
        /// Turns each callback into one string so a whole parse compares as one list;
        /// BitConverter.ToString joins bytes with dashes, e.g. 41-42.
        /// </summary>
        private sealed class RecordingListener : IScpParserListener
        {
            public readonly List<string> Commands = new List<string>();
            public void SidIdentifierParsed(string sidIdentifier) { Commands.Add("SID " + sidIdentifier); }
            public void ProductIdParsed(string productId) { Commands.Add("PRODUCT " + productId); }
            public void BeginCommandParsed(uint beginAddress, uint endAddress) { Commands.Add($"BEGIN {beginAddress:X} {endAddress:X}"); }
            public void WriteCommandParsed(uint address, byte[] data) { Commands.Add($"WRITE {address:X} {BitConverter.ToString(data)}"); }
            public void EndCommandParsed() { Commands.Add("END"); }
        }

        public static MemoryStream ToStream(string script)
        {
            return new MemoryStream(Encoding.ASCII.GetBytes(script));
        }

        /// <summary>
        /// Calls ParseNextCommand until it returns false or END has been reported. The empty loop
        /// body is intended, since the condition does the work. lastResult keeps the last return
        /// value for the tests to check.
        /// </summary>
        private static List<string> Parse(string script, out bool lastResult)
        {
            var listener = new RecordingListener();
            var parser = new ScpParser(ToStream(script), listener);
            while ((lastResult = parser.ParseNextCommand()) && !listener.Commands.Contains("END"))
            {
            }
            return listener.Commands;
        }

        [Fact]
        public void ParserPassesEachCommandToTheListener()
        {
            // Turkish lowercases I to a dotless i.
            var currentCulture = CultureInfo.CurrentCulture;
            // Running under tr-TR checks that keyword matching does not depend on the current
            // culture; SIDIDENTIFIER, BEGIN and WRITE all contain I.
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                var commands = Parse(Sample, out var lastResult);

                Assert.True(lastResult);
                // Text after a keyword keeps its inner spaces (Sid 7 A), the CR before the LF on
                // the PRODUCT line is dropped, and the second WRITE's bytes are gathered from the
                // following line.
                Assert.Equal(new[] { "SID Sid 7 A", "PRODUCT Prod X", "BEGIN 1000 1FFF", "WRITE 1000 41-42",
                    "WRITE 1002 43-00", "BEGIN 2000 20FF", "WRITE 2000 7E", "END" }, commands);
            }
            finally
            {
                // Restored in finally so later tests on this thread keep their culture.
                CultureInfo.CurrentCulture = currentCulture;
            }
        }

        /// <summary>
        /// Each script fails for one reason: ERASE is unknown, 1G00 is not hex, the WRITE promises
        /// 2 bytes but gives 1, and the count A is not accepted.
        /// </summary>
        [Theory]
        [InlineData("PRODUCT P\nERASE 1000\n")]
        [InlineData("BEGIN 1000 1G00\n")]
        [InlineData("WRITE 1000 2 41\n")]
        [InlineData("WRITE 1000 A 01\n")]
        public void ParserReturnsFalseOnAnUnknownCommandOrABadNumber(string script)
        {
            Parse(script, out var lastResult);

            Assert.False(lastResult);
        }

        [Fact]
        public void ValidatorAcceptsAWellOrderedScriptAndCountsItsBytes()
        {
            var validator = new ScpValidator(ToStream(Sample));

            Assert.True(validator.IsValid());
            // 2 + 2 + 1 bytes from Sample's three WRITEs.
            Assert.Equal(5, validator.TotalBytes);
        }

        /// <summary>
        /// Row by row: a write ending exactly at the inclusive end 1FFF passes. The rest fail for a
        /// missing PRODUCT, SIDIDENTIFIER after PRODUCT, a BEGIN with no WRITE (two rows), a range
        /// whose end equals its begin, a write running to 2000, one starting below 1000, and a
        /// missing END.
        /// </summary>
        [Theory]
        [InlineData("PRODUCT P\nBEGIN 1000 1FFF\nWRITE 1FFE 2 01 02\nEND\n", true)]
        [InlineData("BEGIN 1000 1FFF\nWRITE 1000 1 01\nEND\n", false)]
        [InlineData("PRODUCT P\nSIDIDENTIFIER S\nBEGIN 1000 1FFF\nWRITE 1000 1 01\nEND\n", false)]
        [InlineData("PRODUCT P\nBEGIN 1000 1FFF\nBEGIN 2000 2FFF\nWRITE 2000 1 01\nEND\n", false)]
        [InlineData("PRODUCT P\nBEGIN 1000 1FFF\nEND\n", false)]
        [InlineData("PRODUCT P\nBEGIN 1000 1000\nWRITE 1000 1 01\nEND\n", false)]
        [InlineData("PRODUCT P\nBEGIN 1000 1FFF\nWRITE 1FFE 3 01 02 03\nEND\n", false)]
        [InlineData("PRODUCT P\nBEGIN 1000 1FFF\nWRITE 0FFF 1 01\nEND\n", false)]
        [InlineData("PRODUCT P\nBEGIN 1000 1FFF\nWRITE 1000 1 01\n", false)]
        public void ValidatorChecksOrderRangesAndEnd(string script, bool valid)
        {
            Assert.Equal(valid, new ScpValidator(ToStream(script)).IsValid());
        }

        [Fact]
        public void DocumentHoldsTheScriptAndReadsAcrossFollowingWrites()
        {
            var document = new ScpDocument(ToStream(Sample));

            Assert.Equal("Sid 7 A", document.SidIdentifier);
            Assert.Equal("Prod X", document.ProductId);
            // The document reports the last BEGIN range in the script.
            Assert.Equal((0x2000U, 0x20FFU), (document.BeginAddress, document.EndAddress));
            Assert.Equal(3, document.WriteCommands.Count);
            // 1001–1002 spans the end of the first WRITE (1000–1001) and the start of the second
            // (1002–1003), so reads join adjacent writes.
            Assert.Equal(new byte[] { 0x42, 0x43 }, document.GetData(0x1001, 2));
            // The byte right after the requested length must be zero: length 3 from 1000 reaches
            // the 00 at 1003.
            Assert.Equal("ABC", document.GetNullTerminatedAscii(0x1000, 3));
            // Length 0 at 1003, which holds the zero byte, gives an empty string.
            Assert.Equal("", document.GetNullTerminatedAscii(0x1003, 0));
        }

        [Fact]
        public void DocumentRefusesGapsUnknownAddressesLongStringsAndInvalidScripts()
        {
            var document = new ScpDocument(ToStream(Sample));

            // 1003–1004 runs past the second WRITE into unwritten 1004.
            Assert.Throws<ArgumentException>(() => document.GetData(0x1003, 2));
            // 0x3000 lies in no WRITE.
            Assert.Throws<ArgumentException>(() => document.GetData(0x3000, 1));
            // After two characters the byte at 1002 is 43, not zero, so the read is refused.
            Assert.Throws<ArgumentException>(() => document.GetNullTerminatedAscii(0x1000, 2));
            // Only one byte is written from 2000, so five characters run past the data.
            Assert.Throws<ArgumentException>(() => document.GetNullTerminatedAscii(0x2000, 5));
            // A script with no BEGIN or WRITE is refused when the document is constructed.
            Assert.Throws<FormatException>(() => new ScpDocument(ToStream("PRODUCT P\nEND\n")));
        }

        [Fact]
        public void WriteCommandWritesWhatTheParserReads()
        {
            var writer = new StringWriter();
            new ScpDocument.WriteCommand(0x1000, new byte[] { 0xAB, 0x01 }).WriteTo(writer);

            // WriteTo uses a lowercase keyword, an eight-digit hex address, a decimal count and
            // two-digit hex bytes. Parsing the output back shows the parser accepts keywords in
            // either case.
            Assert.Equal("write 00001000 2 AB 01" + Environment.NewLine, writer.ToString());
            Assert.Equal(new[] { "WRITE 1000 AB-01" }, Parse(writer.ToString(), out _));
        }
    }
}
