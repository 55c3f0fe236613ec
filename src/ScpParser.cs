using System;
using System.Globalization;

using System.Diagnostics;
using System.IO;

namespace Obtanix.Firmware
{
    /// <summary>
    /// This class is responsible for parsing an SCP stream.  It supports
    /// several direct I/O commands: SIDIDENTIFIER, PRODUCT, BEGIN, 
    /// WRITE, and END. The class parses and sends back the appropriate
    /// values to its listener.
    /// </summary>
    public class ScpParser : IDisposable
    {
        private StreamTokenizer _streamTokenizer;
        private IScpParserListener _listener;

        /// <summary>
        /// For a wireless application file this returns the unwrapped payload stream. For anything
        /// else, including a header that fails to read, it returns the original stream rewound to
        /// position 0. The stream must be seekable.
        /// </summary>
        public static Stream ConvertStream(Stream applicationStream)
        {
            try
            {
                var formattedStream = new Utility.FormattedStream(applicationStream);
                if (formattedStream.FormatType == Utility.FormattedStream.FormatTypes.WirelessApplication)
                {
                    return formattedStream;
                }
            }
            catch (Exception)
            {
                // The stream doesn't appear to be a formatted file.
            }
            // Rewind the stream to its start.
            applicationStream.Position = 0;
            return applicationStream;
        }

        /// <summary>
        /// Constructor for the ScpParser.
        /// </summary>
        /// <param name="stream">The stream to parse.</param>
        /// <param name="listener">An instance of IScpParserListener.</param>
        public ScpParser(Stream stream, IScpParserListener listener)
        {
            _listener = listener;
            _streamTokenizer = new StreamTokenizer(stream);
        }

        /// <summary>
        /// Dispose all the resources associated with this class: the parser listener
        /// and the stream tokenizer.
        /// </summary>
        public void Dispose()
        {
            _listener = null;
            _streamTokenizer = null;
        }

        /// <summary>
        /// Parse a command from the stream.
        /// </summary>
        /// <returns>True if a command was parsed successfully, False otherwise.</returns>
        public bool ParseNextCommand()
        {
            try
            {
                // Read the next token from the stream.
                String token = _streamTokenizer.ReadNextToken();

                if (token.ToLowerInvariant().Equals("sididentifier"))
                {
                    // Change the stream tokenizer temporarily to read a '\n' or a '\r'.
                    _streamTokenizer.WhitespaceChars = new[] {'\n', '\r'};

                    token = _streamTokenizer.ReadNextToken();                    
                    // Change the whitespace chars back.
                    _streamTokenizer.WhitespaceChars = new[] { ' ', '\n', '\r' };

                    _listener.SidIdentifierParsed(token);
                }
                else if (token.ToLowerInvariant().Equals("product"))
                {
                    // Change the stream tokenizer temporarily to read a '\n' or a '\r'.
                    _streamTokenizer.WhitespaceChars = new[] { '\n', '\r' };

                    token = _streamTokenizer.ReadNextToken();
                    // Change the whitespace chars back.
                    _streamTokenizer.WhitespaceChars = new[] { ' ', '\n', '\r' };

                    _listener.ProductIdParsed(token);
                }
                else if (token.ToLowerInvariant().Equals("begin"))
                {
                    // BEGIN addresses are hex without a 0x prefix.
                    uint beginAddress = UInt32.Parse(_streamTokenizer.ReadNextToken(), NumberStyles.AllowHexSpecifier);
                    uint endAddress = UInt32.Parse(_streamTokenizer.ReadNextToken(), NumberStyles.AllowHexSpecifier);

                    _listener.BeginCommandParsed(beginAddress, endAddress);
                }
                else if (token.ToLowerInvariant().Equals("write"))
                {
                    uint address = UInt32.Parse(_streamTokenizer.ReadNextToken(), NumberStyles.AllowHexSpecifier);
                    // The byte count is decimal, while the address and each data byte are hex.
                    // Counts above 65535 fail to parse.
                    ushort nDataBytes = UInt16.Parse(_streamTokenizer.ReadNextToken());
                    var data = new byte[nDataBytes];
                    // Data bytes are read as tokens wherever the line breaks fall.
                    for (int i = 0; i < nDataBytes; i++)
                    {
                        data[i] = Byte.Parse(_streamTokenizer.ReadNextToken(), NumberStyles.AllowHexSpecifier);
                    }

                    _listener.WriteCommandParsed(address, data);
                }
                else if (token.ToLowerInvariant().Equals("end"))
                {
                    _listener.EndCommandParsed();
                }
                else
                {
                    Trace.WriteLine("ScpParser - Parsing command - command was not recognized.");
                    
                    // Invalid command.
                    return false;
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown by listener callbacks are caught here as well and also produce
                // false.
                Trace.WriteLine("ScpParser - Parsing command - exception: " + e.Message + ".");
                
                // An exception occurred.  Something's wrong
                // with the file.  Return false.
                return false;
            }
            // This also returns true after END. The end of the stream shows up on the next call as
            // an unrecognized empty token.
            return true;
        }
    }
}
