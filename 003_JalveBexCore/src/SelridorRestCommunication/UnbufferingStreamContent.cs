/*
 * Supplies HTTP content by copying a caller-owned stream to the request stream in fixed-size
 * chunks. It reports a caller-given length, so HttpClient can send a Content-Length instead of
 * buffering the body.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalveBex.Core.SelridorRestCommunication
{
    //
    // Summary:
    //     Class to produce HTTP content from a stream.
    public class UnbufferingStreamContent : HttpContent
    {
        private readonly Stream content;
        private readonly long StreamLength;
        private readonly int bufferSize = 4096;

        public UnbufferingStreamContent(Stream content, int bufferSize,long streamLength)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            // bufferSize must be positive. streamLength is not checked here.
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }

            this.content = content;
            this.bufferSize = bufferSize;
            this.StreamLength = streamLength;
        }
   
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // The blocking Read/Write loop runs on a thread pool task until Read returns 0. The
            // source stream is disposed afterwards, so this content can be serialized only once.
            return Task.Run(delegate
            {
                byte[] array = new byte[bufferSize];
                using (content)
                {
                    while (true)
                    {
                        int num = content.Read(array, 0, array.Length);
                        if (num <= 0)
                        {
                            break;
                        }

                        stream.Write(array, 0, num);
                    }
                }
            });
        }

        /// <summary>
        /// This always reports success with the given length. If the stream yields a different byte
        /// count, the sent body will not match the Content-Length.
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
                // Disposing the content also disposes the source stream, even if serialization
                // never ran.
                content.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
