/*
 * Reads the rest of a stream, from its current position, either into a string or into a byte
 * array. ReadAsString closes the stream when done; ReadAsByteArray leaves it open.
 */
using System;
using System.IO;
using System.Linq;

namespace ThumbnailServiceApplication
{
    internal static class StreamExtensions
    {
        public static string ReadAsString(this Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // Disposing the reader also closes the stream. Text is decoded with StreamReader's
            // default, UTF-8 unless a byte order mark says otherwise.
            using (var sr = new StreamReader(stream))
            {
                return sr.ReadToEnd();
            }
        }

        public static byte[] ReadAsByteArray(this Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            using (var memoryStream = new MemoryStream())
            {
                var size = 4096;
                var buffer = new byte[size];

                // size is set to the count from the last read, which also caps how much the next
                // read asks for. The loop ends when Read returns 0 at the end of the stream.
                while ((size = stream.Read(buffer, 0, size)) > 0)
                {
                    memoryStream.Write(buffer, 0, size);
                }

                return memoryStream.ToArray();
            }
        }
    }
}
