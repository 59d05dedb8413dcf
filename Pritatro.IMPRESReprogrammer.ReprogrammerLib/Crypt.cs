/*
 * Decrypts firmware files with AES in CBC mode and PKCS7 padding, using a fixed key and IV held in
 * the class. CreateCipher builds a freshly configured Aes object on each call. DecryptFile streams
 * the source through that cipher into a new target file.
 */
using System.IO;
using System.Security.Cryptography;

namespace Pritatro.IMPRESReprogrammer.ReprogrammerLib
{
    /// <summary>
    /// Firmware files are served encrypted with AES-256 (CBC, PKCS7 padding).
    /// </summary>
    public class Crypt
    {
        /// <summary>
        /// 32 bytes, so the cipher runs as AES-256.
        /// </summary>
        private static readonly byte[] Key =
        {
            0x74, 0xD6, 0x4F, 0x23, 0xBC, 0x3D, 0xC8, 0x75, 0x7E, 0x9A, 0x1C, 0xD1, 0x51, 0x72, 0xA5, 0x5F,
            0xD4, 0x43, 0xA1, 0x07, 0x48, 0xD3, 0x4B, 0xBC, 0xA0, 0x13, 0x4A, 0x6C, 0xB6, 0x2D, 0xF0, 0x5C,
        };
        /// <summary>
        /// One 16-byte AES block, the IV length CBC requires.
        /// </summary>
        private static readonly byte[] IV =
        {
            0x6B, 0x12, 0xD9, 0x84, 0x3F, 0xA0, 0x57, 0xEC, 0x21, 0x98, 0x4E, 0xF3, 0x0A, 0xB5, 0x76, 0xC8,
        };

        /// <summary>
        /// The caller owns the returned object and must dispose it.
        /// </summary>
        internal static SymmetricAlgorithm CreateCipher()
        {
            Aes aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>
        /// Writes the plain file to target.
        /// </summary>
        public void DecryptFile(string source, string target)
        {
            using (SymmetricAlgorithm cipher = CreateCipher())
            using (FileStream input = File.OpenRead(source))
            using (CryptoStream plain = new CryptoStream(input, cipher.CreateDecryptor(), CryptoStreamMode.Read))
            using (FileStream output = File.Create(target))
            {
                // The padding is checked when the last block is read, so a file whose length is
                // not a whole number of blocks raises CryptographicException here, after target
                // has already been created.
                plain.CopyTo(output);
            }
        }
    }
}
