/*
 * HttpContent that sends a stream in chunks of a caller-chosen size and reports a caller-given
 * length instead of measuring the stream. It takes ownership of the source stream, which is
 * disposed once it has been fully copied and again when the content is disposed.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;

namespace JalveBex.Core.Selridor
{
    public class UnbufferingStreamContent : HttpContent
    {
        private readonly Stream content;
        private readonly long StreamLength;

        private readonly int bufferSize = 4096;

        public UnbufferingStreamContent(Stream content, int bufferSize, long streamLength)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }

            this.content = content;
            this.bufferSize = bufferSize;
            StreamLength = streamLength;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // Runs the blocking Read and Write loop on a thread-pool task. For example, 10000
            // bytes with bufferSize 4096 are written as 4096, 4096 and 1808 bytes, and then Read
            // returns 0 and the loop ends.
            return Task.Run(() =>
            {
                var buffer = new byte[bufferSize];
                using (content)
                {
                    while (true)
                    {
                        var size = content.Read(buffer, 0, buffer.Length);
                        if (size <= 0)
                        {
                            break;
                        }

                        stream.Write(buffer, 0, size);
                    }
                }
            });
        }

        /// <summary>
        /// Always reports the given length, so it has to equal the number of bytes the stream will
        /// yield.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = StreamLength;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
