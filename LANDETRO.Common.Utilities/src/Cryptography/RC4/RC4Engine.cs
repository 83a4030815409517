using System;
using System.Diagnostics;
using System.Text;

namespace LANDETRO.Common.Utilities.Cryptography.RC4
{
    /// <summary>
    /// RC4 stream cipher for strings and byte arrays.
    /// </summary>
    public class RC4Engine
    {
        /// <summary>
        /// Encryption key.
        /// </summary>
        public string EncryptionKey
        {
            // Our access to our encryption key.
            get
            {
                // Return the attribute.
                return m_sEncryptionKey;
            }

            set
            {
                // If the value is different than the attribute...
                if (m_sEncryptionKey != value)
                {
                    // Store the attribute.
                    m_sEncryptionKey = value;

                    //Calculate the Sbox
                    long k = 0;

                    //Convert the key to ascii
                    // Keep our encryption key as an internal attribute for easy access through the class.
                    Encoding ascii = Encoding.ASCII;
                    Encoding unicodeEncoding = Encoding.Unicode;
                    byte[] unicode = Encoding.Unicode.GetBytes(m_sEncryptionKey);
                    byte[] ansi = Encoding.Convert(unicodeEncoding, ascii, unicode);
                    char[] ansiChars = new char[ascii.GetCharCount(ansi, 0, ansi.Length)];
                    ascii.GetChars(ansi, 0, ansi.Length, ansiChars, 0);
                    m_sEncryptionKeyAscii = new string(ansiChars);

                    // Turn the variable into a 256 byte array.

                    long keyLength = m_sEncryptionKey.Length;

                    for (long i = 0; i < m_nBoxLen; i++)
                    {
                        m_nBox[i] = (byte)i;
                    }

                    for (long i = 0; i < m_nBoxLen; i++)
                    {
                        k = ((k + m_nBox[i] + ansiChars[i % keyLength]) % m_nBoxLen);
                        byte temp = m_nBox[i];
                        m_nBox[i] = m_nBox[k];
                        m_nBox[k] = temp;
                    }
                }
            }
        }

        /// <summary>
        /// Encryption key.
        /// </summary>
        private string m_sEncryptionKey = "";

        /// <summary>
        /// Encryption key.
        /// </summary>
        private string m_sEncryptionKeyAscii = "";

        public static long m_nBoxLen = 256;

        /// <summary>
        /// Our S-Box of our encryption key - defaulted to the ANSI encryption key box size - 256.
        /// </summary>
        protected byte[] m_nBox = new byte[m_nBoxLen];

        public RC4Engine(string encryptionKey)
        {
            EncryptionKey = encryptionKey;
        }

        /// <summary>
        /// Encrypts a string, returns the buffer as utf8, along with decrypting the buffer back into a string.
        /// </summary>
        public byte[] EncryptAsUtf8(string input)
        {
            try
            {
                return Encrypt(System.Text.Encoding.UTF8.GetBytes(input));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Encrypts a local buffer using RC4.
        /// </summary>
        public byte[] Encrypt(byte[] input)
        {
            try
            {
                long i = 0;
                long j = 0;

                byte[] output = new byte[input.Length];
                byte[] buffer = new byte[m_nBoxLen];

                m_nBox.CopyTo(buffer, 0);

                // Our encryption loop.
                for (long x = 0; x < input.Length; x++)
                {

                    i = (i + 1) % m_nBoxLen;
                    j = (j + buffer[i]) % m_nBoxLen;

                    byte k = buffer[i];
                    buffer[i] = buffer[j];
                    buffer[j] = k;

                    // Perform the encryption.
                    byte inputValue = input[x];
                    byte keyValue = buffer[(buffer[i] + buffer[j]) % m_nBoxLen];

                    // Store the output.
                    output[x] = ((byte)(inputValue ^ keyValue));

                } // End of encryption loop.

                return output;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.Write(e);
                throw;
            }
        }

        /// <summary>
        /// Decrypts a buffer that was encrypted from a utf8 string.
        /// </summary>
        public byte[] DecryptFromUtf8(byte[] input)
        {
            try
            {
                return Encrypt(input);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Decrypts a local buffer using RC4.
        /// </summary>
        public byte[] Decrypt(byte[] source)
        {
            try
            {
                return Encrypt(source);
            }
            catch (Exception e)
            {
                Trace.Write(e);
                throw;
            }
        }
    }

}
