/*
 * Builds an in-memory image of an SCP stream. The constructor checks the stream with ScpValidator,
 * rewinds it and runs ScpParser to the end, and the listener callbacks record the identifier,
 * product, address range and each write in stream order. GetData and GetNullTerminatedAscii then
 * read bytes by address. FindData locates the write that holds the start address, and a read
 * continues into following writes only when each one starts exactly where the previous one ended.
 * WriteCommand.WriteTo prints a write in the same text form the parser reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obtanix.Firmware
{
    public sealed class ScpDocument : IScpParserListener, IApplicationDocument
    {
        private string _sidIdentifier;
        private string _productId;
        private uint _beginAddress;
        private uint _endAddress;
        /// <summary>
        /// Kept in parse order, not sorted by address; the contiguity checks in the readers compare
        /// neighbours in this order.
        /// </summary>
        private readonly List<WriteCommand> _writes = new List<WriteCommand>();

        /// <summary>
        /// Leaves every field empty, so a document can be built through the setters and the
        /// WriteCommands list.
        /// </summary>
        public ScpDocument()
        {
        }

        public ScpDocument(Stream stream)
        {
            var validator = new ScpValidator(stream);
            if(!validator.IsValid())
            {
                throw new FormatException("Invalid SCP stream.");
            }
            // Validation has already read the stream up to its END command, so the real parse must
            // start again from the beginning.
            stream.Position = 0;
            var parser = new ScpParser(stream, this);
            // Each pass appends the next command through the callbacks. The loop ends when a read
            // gives an unrecognized token, such as the empty token returned at end of stream after
            // END.
            while(parser.ParseNextCommand())
            {
                // Parse...
            }
        }

        public string SidIdentifier
        {
            get
            {
                return _sidIdentifier;
            }
            set
            {
                _sidIdentifier = value;
            }
        }

        public string ProductId
        {
            get
            {
                return _productId;
            }
            set
            {
                _productId = value;
            }
        }

        public uint BeginAddress
        {
            get
            {
                return _beginAddress;
            }
            set
            {
                _beginAddress = value;
            }
        }

        public uint EndAddress
        {
            get
            {
                return _endAddress;
            }
            set
            {
                _endAddress = value;
            }
        }

        public IList<WriteCommand> WriteCommands
        {
            get
            {
                return _writes;
            }
        }

        #region IScpParserListener Members

        public void SidIdentifierParsed(string sidIdentifier)
        {
            _sidIdentifier = sidIdentifier;
        }

        public void ProductIdParsed(string productId)
        {
            _productId = productId;
        }

        public void BeginCommandParsed(uint beginAddress, uint endAddress)
        {
            _beginAddress = beginAddress;
            _endAddress = endAddress;
        }

        public void WriteCommandParsed(uint address, byte[] data)
        {
            _writes.Add(new WriteCommand(address, data));
        }

        public void EndCommandParsed()
        {
        }

        #endregion

        #region IApplicationDocument Members

        /// <summary>
        /// Scans forward from address for a zero byte and returns the bytes before it as ASCII,
        /// without the terminator. Example: one write at 0x100 holds 41 42 43 44 and the next, at
        /// 0x104, holds 45 00. For address 0x102, the first write has no zero after offset 2, so 2
        /// bytes are counted; the next write is contiguous and has a zero at index 1, which adds 1
        /// more. GetData(0x102, 3) then yields "CDE".
        /// </summary>
        public string GetNullTerminatedAscii(uint address, uint maximumLength)
        {
            var length = -1;
            var currentOffset = 0U;
            var dataAddressIterator = FindData(address, out var dataIndex);
            do
            {
                var writeCommand = dataAddressIterator.Current;
                // Array.IndexOf returns an index into the whole Data array, not relative to
                // dataIndex, so dataIndex is subtracted below.
                length = Array.IndexOf(writeCommand.Data, (byte)0, (int)dataIndex);
                if(length >= 0)
                {
                    currentOffset += (uint)length - dataIndex;
                    // A string exactly maximumLength characters long is accepted, because the
                    // terminator is not counted.
                    if(currentOffset > maximumLength)
                    {
                        throw new ArgumentException("ScpDocument.GetNullTerminatedAscii; maximum length exceeded.");
                    }
                    return Encoding.ASCII.GetString(GetData(address, currentOffset));
                }
                // This write holds no terminator, so all of its remaining bytes count toward the
                // length before the scan moves on to the next write.
                currentOffset += (uint)writeCommand.Data.Length - dataIndex;
                if(currentOffset > maximumLength)
                {
                    throw new ArgumentException("ScpDocument.GetNullTerminatedAscii; maximum length exceeded.");
                }
                // The next write in list order must begin at the byte just past this one; a gap,
                // an overlap or running out of writes throws.
                if(!dataAddressIterator.MoveNext() || (dataAddressIterator.Current.Address != writeCommand.Address + writeCommand.Data.Length))
                {
                    throw new ArgumentException("ScpDocument.GetNullTerminatedAscii; data spans non-contiguous write commands.");
                }
                dataIndex = 0U;
            }
            while(true);
        }

        #endregion

        /// <summary>
        /// Copies length bytes starting at address into a new array. It throws if no write covers
        /// address or if the range crosses a gap between writes. Example: writes of 4 bytes at
        /// 0x100 and 0x104; GetData(0x102, 4) takes 2 bytes from offset 2 of the first write and 2
        /// bytes from the start of the second.
        /// </summary>
        public byte[] GetData(uint address, uint length)
        {
            var dataAddressIterator = FindData(address, out var dataIndex);
            var buffer = new byte[length];
            var bufferStart = 0U;
            var remainingLength = length;
            do
            {
                var writeCommand = dataAddressIterator.Current;
                var copied = Math.Min(remainingLength, (uint)writeCommand.Data.Length - dataIndex);
                Array.Copy(writeCommand.Data, dataIndex, buffer, bufferStart, copied);
                remainingLength -= copied;
                // remainingLength is unsigned, so this is reached exactly when it reaches zero. A
                // zero-length request returns an empty array, but only after FindData has accepted
                // the address.
                if(remainingLength <= 0U)
                {
                    break;
                }
                bufferStart += copied;
                dataIndex = 0U;
                if(!dataAddressIterator.MoveNext() || (dataAddressIterator.Current.Address != writeCommand.Address + writeCommand.Data.Length))
                {
                    throw new ArgumentException("ScpDocument.GetData; data spans non-contiguous write commands.");
                }
            }
            while(true);
            return buffer;
        }

        /// <summary>
        /// Scans the writes linearly in list order and returns the enumerator left on the first
        /// write whose range holds address, so callers continue from it with MoveNext. dataIndex is
        /// the offset of address inside that write's Data. It throws when no write covers address,
        /// which includes an empty list.
        /// </summary>
        private IEnumerator<WriteCommand> FindData(uint address, out uint dataIndex)
        {
            dataIndex = 0U;
            var addressEnumerator = _writes.GetEnumerator();
            while(addressEnumerator.MoveNext())
            {
                var writeCommand = addressEnumerator.Current;
                if((address >= writeCommand.Address) && (address < (writeCommand.Address + (uint)writeCommand.Data.Length)))
                {
                    dataIndex = address - writeCommand.Address;
                    return addressEnumerator;
                }
            }
            throw new ArgumentException("ScpDocument.FindData; invalid address.");
        }

        /// <summary>
        /// One WRITE command: a start address and the byte array passed in by the parser.
        /// </summary>
        public class WriteCommand
        {
            private readonly uint _address;
            private readonly byte[] _data;

            public WriteCommand(uint address, byte[] data)
            {
                _address = address;
                _data = data;
            }

            public uint Address
            {
                get
                {
                    return _address;
                }
            }

            public byte[] Data
            {
                get
                {
                    return _data;
                }
            }

            /// <summary>
            /// Prints "write", an 8-digit hex address, the byte count in decimal and each byte as
            /// two hex digits, separated by spaces. This matches how ScpParser reads a WRITE: hex
            /// address, decimal count, hex bytes.
            /// </summary>
            public void WriteTo(TextWriter writer)
            {
                writer.Write("write " + _address.ToString("X8") + " " + _data.Length);
                foreach(var value in _data)
                {
                    writer.Write(" " + value.ToString("X2"));
                }
                writer.WriteLine();
            }
        }
    }
}
