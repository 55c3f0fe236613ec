/*
 * Checks an SCP stream's command order and address ranges by parsing it up to END and judging each
 * callback against the previous command. The accepted order is an optional SIDIDENTIFIER, then
 * PRODUCT, then one or more BEGIN sections, each followed by at least one WRITE, then END. It also
 * totals the bytes of every write for TotalBytes.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Obtanix.Firmware
{
    public class ScpValidator : IScpParserListener
    {
        private enum ScpCommands
        {
            None,
            SidIdentifier,
            ProductId,
            Begin,
            Write,
            End
        };

        private readonly ScpParser _scpParser;

        /// <summary>
        /// Each callback checks against this value and then overwrites it, even when the check
        /// fails.
        /// </summary>
        private ScpCommands _lastCommand = ScpCommands.None;

        private uint _beginAddress;
        private uint _endAddress;
        /// <summary>
        /// Counts bytes from every parsed write, including ones that failed a check, so it is only
        /// meaningful when IsValid returns true.
        /// </summary>
        private int _totalBytes;
        private int _commandIndex;

        private bool _isValid = true;

        public ScpValidator(Stream stream)
        {
            _scpParser = new ScpParser(stream, this);
        }

        public int TotalBytes
        {
            get { return _totalBytes; }
        }

        public bool IsValid()
        {
            // Stops at the first failed check or parse, or after END, so anything after END is
            // never read. A repeated call returns the stored result without parsing further.
            while(_isValid && _lastCommand != ScpCommands.End)
            {
                if(!_scpParser.ParseNextCommand())
                {
                    // This includes reaching end of stream before END, where the empty token is
                    // not a recognized command.
                    _isValid = false;
                }
            }

            return _isValid;
        }

        #region IScpParserListener Members

        public void SidIdentifierParsed(String sidIdentifier)
        {
            if (_lastCommand != ScpCommands.None || sidIdentifier.Length == 0)
            {
                Trace.WriteLine("ScpValidator - Error parsing Sid Identifier.");
                _isValid = false;
            }

            _lastCommand = ScpCommands.SidIdentifier;
            _commandIndex++;
        }

        public void ProductIdParsed(String productId)
        {
            if ((_lastCommand != ScpCommands.None
                && _lastCommand != ScpCommands.SidIdentifier)
                || productId.Length == 0)
            {
                Trace.WriteLine("ScpValidator - Error parsing product Id.");
                _isValid = false;
            }

            _lastCommand = ScpCommands.ProductId;
            _commandIndex++;
        }

        public void BeginCommandParsed(uint beginAddress, uint endAddress)
        {
            if(_lastCommand != ScpCommands.ProductId 
                && _lastCommand != ScpCommands.Write)
            {
                Trace.WriteLine("ScpValidator - CommandIndex " + _commandIndex + " - Parsing begin command and last parsed command was not product id or write.");
                _isValid = false;
            }
            if(_lastCommand == ScpCommands.Write)
            {
                // A new section is rejected when the previous BEGIN had both addresses zero.
                if (_beginAddress == 0 && _endAddress == 0)
                {
                    Trace.WriteLine("ScpValidator - CommandIndex " + _commandIndex + " - Parsing begin command - both begin address and end address are zero.");
                    _isValid = false;
                }
            }

            // Equal begin and end addresses are rejected.
            if (beginAddress == endAddress)
            {
                Trace.WriteLine("ScpValidator - CommandIndex " + _commandIndex + " - Parsing begin command - begin address and end address are the same.");
                _isValid = false;
            }

            _beginAddress = beginAddress;
            _endAddress = endAddress;
            _lastCommand = ScpCommands.Begin;

            _commandIndex++;
        }

        public void WriteCommandParsed(uint address, byte[] data)
        {
            if (_lastCommand != ScpCommands.Begin
                && _lastCommand != ScpCommands.Write)
            {
                Trace.WriteLine("ScpValidator - CommandIndex " + _commandIndex + " - Parsing write command - last command parsed was not a begin or write.");
                _isValid = false;
            }

            // The end address is inclusive. With BEGIN 1000 10FF, a 0x100-byte write at 1000
            // passes because its last byte is at 10FF, but a 0x101-byte write fails.
            if (address < _beginAddress || address + data.Length - 1 > _endAddress)
            {
                Trace.WriteLine("ScpValidator - CommandIndex " + _commandIndex + " - Parsing write command - command address is less than begin address or greater than end address.");
                _isValid = false;
            }

            _lastCommand = ScpCommands.Write;
            _totalBytes += data.Length;
            _commandIndex++;
        }

        public void EndCommandParsed()
        {
            // END is accepted only directly after a WRITE, which rules out an empty section or a
            // file with no writes.
            if (_lastCommand != ScpCommands.Write)
            {
                Trace.WriteLine("ScpValidator - CommandIndex " + _commandIndex + " - Parsing end command - last command parsed was not a write.");
                _isValid = false;
            }

            _lastCommand = ScpCommands.End;
        }

        #endregion

    }
}
