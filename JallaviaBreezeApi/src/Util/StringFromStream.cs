using System.IO;
using System.Text;

namespace Jallavia.Breeze.Api.Util
{
    public class StringFromStream
    {
        private readonly Stream _stream;
        private readonly Encoding _encoding;
        private string _text;

        public StringFromStream(Stream stream, Encoding encoding)
        {
            _stream = stream;
            _encoding = encoding;
        }

        private string Read()
        {
            // Disposing the reader also closes the stream, so the text can be read only once.
            using var reader = new StreamReader(_stream, _encoding);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// The first call reads from the stream's current position to its end; later calls return the same text.
        /// </summary>
        public override string ToString()
        {
            return _text ??= Read();
        }

    }
}
