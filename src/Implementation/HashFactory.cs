/*
 * Turns a string into a lowercase hexadecimal SHA-1 digest. The input is written as its character
 * count, a colon and the content, encoded as UTF-8 without a byte order mark. The stream is then
 * rewound and hashed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EPiServer.ServiceLocation;

namespace EPiServer.AvataxConnector.Implementation
{
    /// <summary>
    /// A class used to create and verify hash values used by Third-party calculation providers to recalculate a cart requested by the main EPi calculations engine.
    /// </summary>
    /// <remarks>
    /// Though there's no real difference in using a MD5 or SHA-based algorithm, the SHA-based algorithm was chosen because we have a 
    /// strong user-base that loves to use the FIPS-compliant libraries for their internal algorithms.  Since by default the .NET SHA1CryptoServiceProvider
    /// assembly uses Windows' FIPS-compliant SHA1 hashing library, if the environment indicates using FIPS-compliant libs, then we can do the same thing.
    /// </remarks>
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Transient)]
    public class HashFactory
    {
        /// <summary>
        /// Calculates a SHA1 hash for the given block of text. Avoids unintentional collisions by prefixing the content with its length.
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public virtual string CreateHash(string content)
        {
            byte[] hashResult;
            // content must not be null, because its Length is read here; the capacity is only an
            // initial size hint and the stream grows as needed.
            using (var memoryStream = new MemoryStream(content.Length + 32))
            {
                using (var writer = new StreamWriter(memoryStream, new UTF8Encoding(false))) // <-- robust implementation that handles surrogates and endianness
                {
                    // The prefix counts UTF-16 characters, not bytes: "abc" is hashed as the bytes
                    // of "3:abc".
                    writer.Write(content.Length.ToString(CultureInfo.InvariantCulture));
                    writer.Write(':');
                    writer.Write(content);
                    writer.Flush();

                    // Flush moved the buffered text into the stream and left its position at the
                    // end; without rewinding, ComputeHash would read nothing and hash empty input.
                    memoryStream.Position = 0;

                    using (var sha1 = SHA1.Create())
                    {
                        hashResult = sha1.ComputeHash(memoryStream); 
                    }
                }
            }

            // SHA-1 yields 20 bytes, each written as two lowercase hex digits, for a 40-character
            // result.
            var sb = new StringBuilder(2 * hashResult.Length);
            foreach (var b in hashResult)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
    }
}
