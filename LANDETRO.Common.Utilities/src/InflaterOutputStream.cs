using System;
using System.IO;
using System.Linq;
using System.IO.Compression;

namespace LANDETRO.Common.Utilities
{
    /**
 * Writes all incoming data from inflated into a target storage, that can either be:
 *
 * 'baseStream': an output stream. This stream represents 'any' stream (NetworkStream, Memory, File, DevNull).
 * 'leaveOpen': a flag indicates whether InflaterOutputStream should close the specified baseStream upon closing itself.
 *
 */
    public class InflaterOutputStream : Stream
    {
        #region	========== LOH Consideration ==========

        private const int MAX_NON_LOH = 81920; // used as .NET memstreams max const

        #endregion	========== LOH Consideration ==========

        #region	========== Members ==========

        private Stream baseStream;
        private MemoryStream ms;
        private GZipStream gzStream;
        private byte[] decompBuffer;
        private bool disposed = true;

        private bool leaveOpen;

        #endregion	========== Members ==========

        #region	========== Properties ==========

        public Stream UnderlyingStream
        {
            get { return baseStream; }
        }

        #endregion	========== Properties ==========

        #region	========== Overridden stuff ==========

        // Ok, I wrap the Compression.GZipStream, just interested in the Decompression, so no
        // Compress was accepted. This is really 'NotSupportedException', but the Gzip uses
        // those methods, so we don't want InvalidOperationException to be thrown.

        /// <summary>
        /// Whether the underlying stream can be written to.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                if (baseStream == null)
                    throw new ObjectDisposedException("baseStream");

                return baseStream.CanWrite;
            }
        }

        /// <summary>
        /// Can not read through GZip stream.
        /// </summary>
        public override bool CanRead
        {
            get { return false; }
        }

        /// <summary>
        /// Can not seek through GZip stream.
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// The length of the stream.
        /// </summary>
        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The position of the stream.
        /// </summary>
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        #endregion	========== Overridden stuff ==========

        #region	========== Constructors & dtor. ==========

        /// <summary>
        /// Create a new <see cref="InflaterOutputStream"/>.
        /// </summary>
        /// <param name="baseStream">An output stream where inflated data will be written to.</param>
        /// <param name="leaveOpen">if true, the 'baseStream' will not be closed on dispose.</param>
        public InflaterOutputStream(Stream baseStream, bool leaveOpen) : this(baseStream, MAX_NON_LOH, MAX_NON_LOH, leaveOpen)
        {
        }

        /// <summary>
        /// Create a new <see cref="InflaterOutputStream"/>, uses readBufferSize and writeBufferSize = 81920.
        /// </summary>
        /// <param name="baseStream">An output stream where inflated data will be written to.</param>
        public InflaterOutputStream(Stream baseStream) : this(baseStream, MAX_NON_LOH, MAX_NON_LOH, false)
        {
        }

        /// <summary>
        /// Create a new <see cref="InflaterOutputStream"/>, bindning to the specified base stream.
        /// </summary>
        /// <param name="baseStream">An output stream where inflated data will be written to.</param>
        /// <param name="readBufferSize">Size of the memory buffer of read.</param>
        /// <param name="writeBufferSize">Size of the memory buffer of write.</param>
        /// <param name="leaveOpen">if true, the 'baseStream' will not be closed on dispose.</param>
        public InflaterOutputStream(Stream baseStream, int readBufferSize, int writeBufferSize, bool leaveOpen)
        {
            this.baseStream = baseStream;
            this.leaveOpen = leaveOpen;

            ms = new MemoryStream(readBufferSize);
            gzStream = new GZipStream(ms, CompressionMode.Decompress, true);

            decompBuffer = new byte[writeBufferSize];

            disposed = false;
        }

        /// <summary>
        /// dtor.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                if (!disposed)
                {
                    ms.Close();
                    gzStream.Close();

                    if (baseStream != null)
                    {
                        if (!leaveOpen)
                        {
                            baseStream.Close();
                        }
                        baseStream = null;
                    }

                    disposed = true;
                }
            }
        }

        #endregion	========== Constructors & dtor. ==========


        #region	========== Operations ==========

        /// <summary>
        /// Writes a block of bytes inflating them and outputs them into the underlying stream.
        /// </summary>
        /// <param name="buffer">The input buffer.</param>
        /// <param name="offset">An offset in stream where to start write.</param>
        /// <param name="count">Count of bytes to write and inflate.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Write data into the mem stream and decompress its input buffer.
            // Wrap the input buffer into a stream in order to re-use the existing APIs
            // of the GZipStream.

            if (baseStream == null)
                throw new ObjectDisposedException("baseStream");

            ms.SetLength(0);
            ms.Write(buffer, offset, count);
            ms.Seek(0, SeekOrigin.Begin);

            // gzip reads the specified decompBuffer length at once.
            int bytesRead;
            do
            {
                bytesRead = gzStream.Read(decompBuffer, 0, decompBuffer.Length);
                if (bytesRead > 0)
                {
                    baseStream.Write(decompBuffer, 0, bytesRead);
                }
            } while (bytesRead > 0);
        }

        public override void Flush()
        {
            if (baseStream == null)
                throw new ObjectDisposedException("baseStream");

            baseStream.Flush();
            return;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Those two are really not supported.
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        #endregion	========== Operations ==========
    }
}
