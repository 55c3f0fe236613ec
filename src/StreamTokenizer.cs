using System.IO;
using System.Text;

namespace Obtanix.Firmware
{
	/// <summary>
	/// This class is used to read the stream of a file word for word.  The words are separated
    /// by whitespace (represented by the WhiteSpaceChars property).  This class is instantiated
    /// by a Stream object.  Although this class can be used on any stream, it is used primarily
    /// in this application to read SCP files.
    /// </summary>
	public class StreamTokenizer
	{
        private const int STRING_BUILDER_CAPACITY = 25;
        /// <summary>
        /// The reader detects the encoding and buffers ahead, so the underlying stream position
        /// runs past the tokens returned. Rewind the stream only before the first read.
        /// </summary>
        private StreamReader _streamReader;
        /// <summary>
        /// Space and both line breaks. The parser narrows this to line breaks for values that may
        /// contain spaces. Tabs are not separators.
        /// </summary>
        private char[] _whitespaceChars = new[] { ' ', '\n', '\r' };

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stream"></param>
        public StreamTokenizer(Stream stream)
        {
            // By default, we'll use a buffered streamreader.
            _streamReader = new StreamReader(new BufferedStream(stream));
        }

        /// <summary>
        /// Get/Set the whitespace characters.
        /// </summary>
        public char[] WhitespaceChars
        {
            get
            {
                return _whitespaceChars;
            }
            set
            {
                // The array is used as given, not copied, and takes effect with the next
                // ReadNextToken.
                _whitespaceChars = value;
            }
        }

        /// <summary>
        /// This method checks whether a specified character is a whitespace character, as defined by the 
        /// WhitespaceChars property.
        /// </summary>
        /// <param name="character">The character to check</param>
        /// <returns>True if the character parameter is a whitespace character.  False otherwise.</returns>
        private bool IsWhitespaceChar(int character)
        {
            var isWhitespaceChar = false;
            foreach(var currentChar in _whitespaceChars)
            {
                // Peek returns -1 at end of stream, which matches no separator.
                isWhitespaceChar = isWhitespaceChar || (character == currentChar);
            }
            return isWhitespaceChar;
        }

        /// <summary>
        /// This method reads and returns the next token from a given stream.  A token is the data from a stream
        /// after whitespace up until whitespace or the end of stream, whichever comes first.  It simply
        /// checks for whitespace characters (\n, \r, or space - these are set by the WhitespaceChars property).
        /// </summary>
        /// <returns>The string value of the next token in the stream.</returns>
        public string ReadNextToken()
        {
            // Create a string builder.  Each call to a string's "append" method
            // allocates a new string.  It would be costly to allocate a new string
            // for each character. Using a string builder should be faster.
            var stringBuilder = new StringBuilder(STRING_BUILDER_CAPACITY);
            
            // The peek method returns -1 if no more, else it returns one
            // character in the stream.
            while(_streamReader.Peek() >= 0)
            {
                // Retrieve the character...
                var character = _streamReader.Read();

                // A separator ends the token, and the separators after it are consumed too, so the
                // next call starts on a token character. If the reader stands on a separator when
                // called, the result is empty.
                if(IsWhitespaceChar(character))
                {
                    // While the next character is whitespace, keep reading that
                    // whitespace.  This prevents empty tokens.
                    while(IsWhitespaceChar(_streamReader.Peek()))
                    {
                        character = _streamReader.Read();
                    }

                    // At this point, the string builder value is the next token.  Return it.
                    break;
                }
                // Not a whitespace character - just append it to the buffer builder.
                stringBuilder.Append((char)character);
            }
            // Returns an empty string at end of stream.
            return stringBuilder.ToString();
        }
	}
}
