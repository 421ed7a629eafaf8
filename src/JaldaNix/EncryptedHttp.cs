/*
 * Wraps HTTP traffic in per-destination encryption driven by a JWT session object. Two
 * ICryptoTransform classes pass fixed-size blocks to the session's binary encrypt and decrypt
 * calls so that a CryptoStream can carry them. ClientHandler rewrites each outgoing URL into an
 * encrypted path and sends it. It then decrypts the response body when the server marks it as
 * encrypted, or when running in a browser. The content classes encrypt a request body once, at
 * construction, and then serve the stored ciphertext; each object keeps the session reference and
 * a destination, taken from the session's handlerdestination unless one is passed.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using Spectre.Console;

using Newtonsoft.Json.Linq;

using System.Net.Http;
using System.Net.Http.Headers;


namespace JaldaNix
{
    /// <summary>
    /// Encryptor for CryptoStream: plaintext arrives in 118-byte blocks and each goes to the
    /// session's EncryptBinaryDataToDestination. Because CanTransformMultipleBlocks is false, a
    /// stream writer hands it one block per TransformBlock call and the leftover bytes to
    /// TransformFinalBlock; a 300-byte write becomes two calls of 118 bytes and a final call of 64.
    /// </summary>
    public class CreateEncryptorStrong : ICryptoTransform
    {
        private JWT _session;
        private string _destination;

        /// <summary>
        /// The ref parameter is only read: the session reference is stored and the destination is
        /// copied from it once, so a later change to handlerdestination does not reach this
        /// instance.
        /// </summary>
        public CreateEncryptorStrong(ref JWT session)
        {
            _session = session;
            _destination = _session.handlerdestination;
        }

        public CreateEncryptorStrong(ref JWT session, string destination)
        {
            _session = session;
            _destination = destination;
        }

        public int InputBlockSize => 118;

        /// <summary>
        /// Each 118-byte plaintext block is copied out as 132 bytes of ciphertext by
        /// TransformBlock.
        /// </summary>
        public int OutputBlockSize => 132;

        public bool CanTransformMultipleBlocks => false;

        public virtual bool CanReuseTransform => true;

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            ThrowHelper.ValidateTransformBlock(inputBuffer, inputOffset, inputCount);

            // The count must be a whole, nonzero multiple of 118: DivRem gives the block count and
            // the remainder, and a count of 0, or a nonzero remainder (200 bytes gives 1 block and
            // 82 left over), is rejected through ThrowHelper.
            int inputBlocks = Math.DivRem(inputCount, InputBlockSize, out int remainder);
            if (inputBlocks == 0)
            {
                ThrowHelper.ThrowArgumentOutOfRange(ThrowHelper.ExceptionArgument.inputCount);
            }
            if (outputBuffer == null)
            {
                ThrowHelper.ThrowArgumentNull(ThrowHelper.ExceptionArgument.outputBuffer);
            }
            if (remainder != 0)
            {
                ThrowHelper.ThrowArgumentOutOfRange(ThrowHelper.ExceptionArgument.inputCount);
            }

            // One 132-byte output block per input block; checked makes an overflow throw here,
            // outside the try, instead of wrapping around.
            int outputBlocks = checked(inputBlocks * OutputBlockSize);

            byte[] output;

            // The block is copied into its own array because the session call takes a whole array,
            // not an offset and a count.
            byte[] input = new byte[inputCount];

            try
            {
                Array.ConstrainedCopy(inputBuffer, inputOffset, input, 0, inputCount);

                output = _session.EncryptBinaryDataToDestination(input, _destination);

                // Exactly outputBlocks bytes go into the caller's buffer, while the value returned
                // is the full length of the encrypted array.
                Array.ConstrainedCopy(output, 0, outputBuffer, outputOffset, outputBlocks);
            }
            catch (Exception ex)
            {
                // Any failure in the copies or in the session call, including an encrypted array
                // shorter than outputBlocks, surfaces as a CryptographicException with the
                // original as its inner exception.
                throw new CryptographicException("Unable to encrypt the block.", ex);
            }
            return output.Length;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            ThrowHelper.ValidateTransformBlock(inputBuffer, inputOffset, inputCount);

            // Zero bytes left, because the stream ended on a block boundary or nothing was
            // written, returns an empty array without calling the session, so an empty body
            // encrypts to nothing.
            if (inputCount == 0)
            {
                return Array.Empty<byte>();
            }

            byte[] output;

            // The final block may be shorter than 118 bytes and is encrypted as it is, with no
            // size check.
            try
            {
                byte[] input = new byte[inputCount];

                Array.ConstrainedCopy(inputBuffer, inputOffset, input, 0, inputCount);

                output = _session.EncryptBinaryDataToDestination(input, _destination);
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Unable to encrypt the final block.", ex);
            }
            // An empty result means the destination's key could not be had.
            if (output.Length == 0)
            {
                throw new CryptographicException("Unable to encrypt the final block.");
            }
            return output;
        }

        /// <summary>
        /// Clear runs the empty Dispose(bool) and suppresses finalization, so disposing releases
        /// nothing held by the session.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }

        public void Clear()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
        }

        ~CreateEncryptorStrong()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// Inverse of CreateEncryptorStrong: ciphertext is taken in 132-byte blocks, decrypted with the
    /// session's DecryptBinaryDataFromDestination for the same destination, and handed back with
    /// the last two decrypted bytes removed.
    /// </summary>
    public class CreateDecryptorStrong : ICryptoTransform
    {
        private JWT _session;
        private string _destination;

        public CreateDecryptorStrong(ref JWT session)
        {
            _session = session;
            _destination = session.handlerdestination;
        }

        public CreateDecryptorStrong(ref JWT session, string destination)
        {
            _session = session;
            _destination = destination;
        }

        public int InputBlockSize => 132;

        public int OutputBlockSize => 118;

        public bool CanTransformMultipleBlocks => false;

        public virtual bool CanReuseTransform => true;

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            ThrowHelper.ValidateTransformBlock(inputBuffer, inputOffset, inputCount);

            // Same block rule as the encryptor, with 132 in place of 118: 264 bytes pass as two
            // blocks, while 270 bytes are rejected.
            int inputBlocks = Math.DivRem(inputCount, InputBlockSize, out int remainder);
            if (inputBlocks == 0)
            {
                ThrowHelper.ThrowArgumentOutOfRange(ThrowHelper.ExceptionArgument.inputCount);
            }
            if (outputBuffer == null)
            {
                ThrowHelper.ThrowArgumentNull(ThrowHelper.ExceptionArgument.outputBuffer);
            }
            if (remainder != 0)
            {
                ThrowHelper.ThrowArgumentOutOfRange(ThrowHelper.ExceptionArgument.inputCount);
            }

            int outputBlocks = checked(inputBlocks * OutputBlockSize);

            byte[] output;

            byte[] input = new byte[inputCount];

            try
            {
                Array.ConstrainedCopy(inputBuffer, inputOffset, input, 0, inputCount);

                output = _session.DecryptBinaryDataFromDestination(input, _destination);

                // Only output.Length - 2 bytes reach the caller's buffer, and that count is
                // returned. A decrypted result shorter than two bytes makes the copy throw, and
                // the catch turns that into a CryptographicException.
                Array.ConstrainedCopy(output, 0, outputBuffer, outputOffset, (output.Length-2));

                return (output.Length - 2);
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Unable to decrypt the block.", ex);
            }
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            ThrowHelper.ValidateTransformBlock(inputBuffer, inputOffset, inputCount);

            // As with the encryptor, when nothing is left over an empty array is returned without
            // a session call.
            if (inputCount == 0)
            {
                return Array.Empty<byte>();
            }

            byte[] output;

            try
            {
                byte[] input = new byte[inputCount];

                Array.ConstrainedCopy(inputBuffer, inputOffset, input, 0, inputCount);

                output = _session.DecryptBinaryDataFromDestination(input, _destination);

                // As in TransformBlock, the last two bytes of the decrypted result are dropped.
                byte[] actualoutput = new byte[output.Length - 2];
                Array.ConstrainedCopy(output, 0, actualoutput, 0, (output.Length-2));

                return actualoutput;
            }
            catch (Exception ex)
            {
                throw new CryptographicException("Unable to decrypt the final block.", ex);
            }
        }



        /// <summary>
        /// Clear and Dispose both end in the empty Dispose(bool); here Clear calls Dispose, the
        /// reverse of the encryptor's order.
        /// </summary>
        public void Clear()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
        }

        ~CreateDecryptorStrong()
        {
            Dispose(false);
        }
    }

    /// <summary>
    /// HttpClientHandler that encrypts the request target and may decrypt the response. The request
    /// body is not touched here; encrypting it is left to the content classes below.
    /// </summary>
    public class ClientHandler : HttpClientHandler
    {
        private JWT _session;
        private string _destination;


        public ClientHandler(ref JWT session)
        {
            _session = session;
            _destination = _session.handlerdestination;
        }

        public ClientHandler(ref JWT session, string destination)
        {
            _session = session;
            _destination = destination;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
        {

            // Only the scheme, host and port stay readable. PathAndQuery, for example
            // "/items?id=7", is encrypted as text for the destination and URL-encoded, and every %
            // of that encoding is swapped for !, so %2B becomes !2B; the result is a single path
            // segment after the authority.
            string encryptedurl = request.RequestUri.GetLeftPart(UriPartial.Authority) + "/" + WebUtility.UrlEncode(_session.EncryptTextMessageToDestination(request.RequestUri.PathAndQuery, _destination)).Replace("%", "!");

            request.RequestUri = new Uri(encryptedurl);

            // Every request carries the same fixed Bearer value, overwriting any Authorization
            // header the caller set.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "ZaldaDor");

            HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            string providertype = "";
            try
            {
                // GetValues throws when the Provider header is absent, and a null first value
                // makes ToString throw; both fall into the catch and leave the type empty.
                providertype = response.Headers.GetValues("Provider").FirstOrDefault().ToString();
            }
            catch
            {
                providertype = "";

            }

            // && binds tighter than ||, so the body is decrypted when Provider equals
            // ZaldaDor-Encrypted, or whenever the runtime reports its OS as Browser, whatever the
            // header says. The status code is not consulted, and other responses are returned
            // unchanged.
            if (!String.IsNullOrEmpty(providertype) && providertype == "ZaldaDor-Encrypted" || RuntimeInformation.OSDescription == "Browser")
            {

                // The decryptor uses this handler's destination, the same one the URL was
                // encrypted for.
                ICryptoTransform decryptor = new CreateDecryptorStrong(ref _session, _destination);

                //Create the streams used for decryption. 
                using (MemoryStream msDecrypt = new MemoryStream())
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
                    {
                        // The whole body is buffered and written at once; the CryptoStream splits
                        // it into 132-byte blocks and keeps any tail for the final block.
                        byte[] inputByteArray = await response.Content.ReadAsByteArrayAsync();
                        csDecrypt.Write(inputByteArray, 0, inputByteArray.Length);

                        // Close flushes the final block into msDecrypt, so it must come before
                        // ToArray; ToArray still works on the MemoryStream that Close has also
                        // closed.
                        csDecrypt.Close();

                        // The new ByteArrayContent carries none of the original content headers,
                        // such as Content-Type.
                        response.Content = new ByteArrayContent(msDecrypt.ToArray());
                    }
                }
            }

            return response;


        }
    }


    /// <summary>
    /// HttpContent whose bytes are encrypted once, in the constructor, through
    /// CreateEncryptorStrong inside a CryptoStream. Afterwards only the ciphertext is kept, with
    /// offset 0 and count equal to its length, and every serialize, length or read-stream request
    /// serves that array.
    /// </summary>
    public class ZaldaDorByteArrayContent : HttpContent
    {
        byte[] content;
        int offset;
        int count;

        public ZaldaDorByteArrayContent(byte[] content, ref JWT session)
        {
            if (content == null) throw new ArgumentNullException("content");
            if (session == null) throw new ArgumentNullException("session");
            // The two-argument form takes its destination from the session and requires it to be
            // set.
            if (session.handlerdestination == null) throw new ArgumentNullException("handlerdestination");

            ICryptoTransform encryptor = new CreateEncryptorStrong(ref session, session.handlerdestination);

            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(content, 0, content.Length);
                    // Closing flushes the last partial block through TransformFinalBlock, and the
                    // ciphertext is read from msEncrypt only after that.
                    csEncrypt.Close();
                }

                this.content = msEncrypt.ToArray();
            }

            // offset and count now describe the stored ciphertext, not the caller's array; empty
            // input leaves count at 0.
            this.offset = 0;
            this.count = this.content.Length;
        }

        public ZaldaDorByteArrayContent(byte[] content, ref JWT session, string destination)
        {
            if (content == null) throw new ArgumentNullException("content");
            if (destination == null) throw new ArgumentNullException("destination");
            if (session == null) throw new ArgumentNullException("session");

            ICryptoTransform encryptor = new CreateEncryptorStrong(ref session, destination);

            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(content, 0, content.Length);
                    csEncrypt.Close();
                }

                this.content = msEncrypt.ToArray();
            }

            this.offset = 0;
            this.count = this.content.Length;
        }

        public ZaldaDorByteArrayContent(byte[] content, int offset, int count, ref JWT session)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            // offset may equal content.Length and count may be 0. For a 10-byte array with offset
            // 4, count can be at most 6, and only that slice is encrypted.
            if (offset < 0 || offset > content.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0 || count > (content.Length - offset))
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (session == null) throw new ArgumentNullException("session");
            if (session.handlerdestination == null) throw new ArgumentNullException("handlerdestination");

            ICryptoTransform encryptor = new CreateEncryptorStrong(ref session, session.handlerdestination);
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(content, offset, count);
                    csEncrypt.Close();
                }

                this.content = msEncrypt.ToArray();
            }

            this.offset = 0;
            this.count = this.content.Length;
        }

        public ZaldaDorByteArrayContent(byte[] content, int offset, int count, ref JWT session, string destination)
        {
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }
            if (offset < 0 || offset > content.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0 || count > (content.Length - offset))
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (session == null) throw new ArgumentNullException("session");
            if (destination == null) throw new ArgumentNullException("destination");

            ICryptoTransform encryptor = new CreateEncryptorStrong(ref session, destination);
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(content, offset, count);
                    csEncrypt.Close();
                }

                this.content = msEncrypt.ToArray();
            }

            this.offset = 0;
            this.count = this.content.Length;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
             // Writes the ciphertext through the stream's BeginWrite and EndWrite pair, wrapped by
             // Task.Factory.FromAsync; the target stream travels as the state object so the end
             // delegate can recover it.
             return Task.Factory.FromAsync(
                 (bytes, index, length, cb, s) => ((Stream)s).BeginWrite(bytes, index, length, cb, s),
                 (ar) => ((Stream)ar.AsyncState).EndWrite(ar),
                 content, offset, count, stream);

        }

        protected override bool TryComputeLength(out long length)
        {
            // The length is always known, so a Content-Length equal to the ciphertext size can be
            // sent.
            length = count;
            return true;
        }

        protected override Task<Stream> CreateContentReadStreamAsync()
        {
            // Readers get a non-writable view over the same array, not a copy.
            return Task.FromResult<Stream>(
                new MemoryStream(content, offset, count, writable: false, publiclyVisible: false));
        }

    }


    /// <summary>
    /// Encodes a string to bytes and passes them to the encrypting base constructor. The encoding
    /// defaults to UTF-8, and only the overloads taking mediaType set a Content-Type header.
    /// </summary>
    public class ZaldaDorStringContent : ZaldaDorByteArrayContent
    {
        const string defaultMediaType = "text/plain";

        public ZaldaDorStringContent(string content, ref JWT session, string destination) : base(GetContentByteArray(content, null), ref session, destination)
        {
            if (session == null) throw new ArgumentNullException("content");
            if (destination == null) throw new ArgumentNullException("content");

        }

        /// <summary>
        /// The base arguments are evaluated before this body runs: a null session throws a
        /// NullReferenceException while reading handlerdestination, and a null handlerdestination
        /// makes the base throw ArgumentNullException for destination.
        /// </summary>
        public ZaldaDorStringContent(string content, ref JWT session) : base(GetContentByteArray(content, null), ref session, session.handlerdestination)
        {
            if (session == null) throw new ArgumentNullException("content");
            if (session.handlerdestination == null) throw new ArgumentNullException("content");

        }

        public ZaldaDorStringContent(string content, Encoding encoding, ref JWT session, string destination) : base(GetContentByteArray(content, encoding), ref session, destination)
        {
            if (session == null) throw new ArgumentNullException("content");
            if (destination == null) throw new ArgumentNullException("content");

        }

        public ZaldaDorStringContent(string content, Encoding encoding, ref JWT session) : base(GetContentByteArray(content, encoding), ref session, session.handlerdestination)
        {
            if (session == null) throw new ArgumentNullException("content");
            if (session.handlerdestination == null) throw new ArgumentNullException("content");

        }

        public ZaldaDorStringContent(string content, Encoding encoding, string mediaType, ref JWT session, string destination) : base(GetContentByteArray(content, encoding), ref session, destination)
        {
            if (session == null) throw new ArgumentNullException("content");
            if (destination == null) throw new ArgumentNullException("content");

            // A null mediaType falls back to text/plain. CharSet is the encoding's WebName, for
            // example "utf-8" for Encoding.UTF8, and stays unset when encoding is null even though
            // the bytes were then encoded as UTF-8; the header describes the plaintext while the
            // body sent is ciphertext.
            MediaTypeHeaderValue mediaTypeHeader = new MediaTypeHeaderValue(mediaType == null ? defaultMediaType : mediaType);

            mediaTypeHeader.CharSet = encoding == null ? null : encoding.WebName;
            Headers.ContentType = mediaTypeHeader;
        }


        public ZaldaDorStringContent(string content, Encoding encoding, string mediaType, ref JWT session) : base(GetContentByteArray(content, encoding), ref session, session.handlerdestination)
        {
            if (session == null) throw new ArgumentNullException("content");
            if (session.handlerdestination == null) throw new ArgumentNullException("content");

            MediaTypeHeaderValue mediaTypeHeader = new MediaTypeHeaderValue(mediaType == null ? defaultMediaType : mediaType);

            mediaTypeHeader.CharSet = encoding == null ? null : encoding.WebName;
            Headers.ContentType = mediaTypeHeader;
        }

        /// <summary>
        /// This runs as a base-constructor argument, evaluated first, so null content throws before
        /// any session or destination check.
        /// </summary>
        static byte[] GetContentByteArray(string content, Encoding encoding)
        {
            if (content == null) throw new ArgumentNullException("content");

            if (encoding == null)
                encoding = Encoding.UTF8;

            return encoding.GetBytes(content);
        }
    }
}
