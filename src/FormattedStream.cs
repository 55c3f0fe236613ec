using System;
using System.Buffers.Binary;
using System.IO;

namespace Obtanix.Utility
{
    /// <summary>
    /// A stream with a header in front of its payload: the format type and the version, each a
    /// little-endian 32-bit integer. Position, Length and Seek count from the payload's first
    /// byte.
    /// </summary>
    public class FormattedStream : Stream
    {
        private const int HeaderLength = 8;

        public enum FormatTypes
        {
            WirelessApplication = 1
        }

        private readonly Stream _stream;
        private readonly long _payloadStart;

        /// <summary>
        /// Reads the header at the stream's position. Throws EndOfStreamException when the stream
        /// is too short to hold one.
        /// </summary>
        public FormattedStream(Stream stream)
        {
            _stream = stream;
            var header = new byte[HeaderLength];
            _stream.ReadExactly(header);
            FormatType = (FormatTypes)BinaryPrimitives.ReadInt32LittleEndian(header);
            Version = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            _payloadStart = _stream.Position;
        }

        /// <summary>
        /// Writes the header at the stream's position.
        /// </summary>
        public FormattedStream(Stream stream, FormatTypes formatType, int version)
        {
            _stream = stream;
            FormatType = formatType;
            Version = version;
            var header = new byte[HeaderLength];
            BinaryPrimitives.WriteInt32LittleEndian(header, (int)formatType);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), version);
            _stream.Write(header);
            _payloadStart = _stream.Position;
        }

        public FormatTypes FormatType { get; }

        public int Version { get; }

        public override bool CanRead
        {
            get { return _stream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _stream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _stream.CanWrite; }
        }

        public override long Length
        {
            get { return _stream.Length - _payloadStart; }
        }

        public override long Position
        {
            get
            {
                return _stream.Position - _payloadStart;
            }
            set
            {
                _stream.Position = value + _payloadStart;
            }
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Begin)
            {
                offset += _payloadStart;
            }
            return _stream.Seek(offset, origin) - _payloadStart;
        }

        public override void SetLength(long value)
        {
            _stream.SetLength(value + _payloadStart);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Closing this stream closes the wrapped stream too.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _stream.Close();
            }
            base.Dispose(disposing);
        }
    }
}
