using System;
using System.IO;
using System.Security.Cryptography;

namespace Valrorio.Hal
{
    /// <summary>
    /// The inputs an OTA update needs, loaded and hashed once: the firmware image and, for a
    /// signed product, the ECDSA-P256 DER signature over that image.
    /// </summary>
    public sealed class FirmwarePackage
    {
        private FirmwarePackage(byte[] image, byte[] signature, string md5Hex, string sha256Hex)
        {
            Image = image;
            Signature = signature;
            Md5Hex = md5Hex;
            Sha256Hex = sha256Hex;
        }

        /// <summary>The image bytes. Never empty.</summary>
        public byte[] Image { get; }

        /// <summary>
        /// DER ECDSA-P256 signature, or null for an unsigned build.
        /// </summary>
        public byte[] Signature { get; }

        /// <summary>Lower-case hex MD5 of <see cref="Image"/>.</summary>
        public string Md5Hex { get; }

        /// <summary>
        /// Lower-case hex SHA-256 of <see cref="Image"/>.
        /// </summary>
        public string Sha256Hex { get; }

        /// <summary>Image size in bytes — what OTA_BEGIN must announce.</summary>
        public int Size { get { return Image.Length; } }

        /// <summary>
        /// True when the package carries a signature.
        /// </summary>
        public bool IsSigned { get { return Signature != null && Signature.Length > 0; } }

        /// <summary>
        /// Reads the firmware image alone, without a signature.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="imagePath"/> is null or empty.</exception>
        /// <exception cref="FileNotFoundException">The image does not exist.</exception>
        /// <exception cref="InvalidDataException">The image is empty.</exception>
        public static FirmwarePackage LoadUnsigned(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                throw new ArgumentNullException("imagePath");
            }
            if (!File.Exists(imagePath))
            {
                throw new FileNotFoundException("Firmware image not found.", imagePath);
            }
            byte[] image = File.ReadAllBytes(imagePath);
            if (image.Length == 0)
            {
                throw new InvalidDataException("Firmware image is empty.");
            }
            string md5, sha;
            using (var md5Impl = MD5.Create())
            {
                // Lower-case hex, the form OTA_BEGIN sends and RequireMatches compares against.
                md5 = ToHex(md5Impl.ComputeHash(image));
            }
            using (var sha256 = SHA256.Create())
            {
                sha = ToHex(sha256.ComputeHash(image));
            }
            return new FirmwarePackage(image, null, md5, sha);
        }

        /// <summary>
        /// Assembles a package from an image and signature already in memory. MD5 and SHA-256 are
        /// computed from the bytes given. A null or empty <paramref name="signature"/> means an
        /// unsigned product.
        /// </summary>
        public static FirmwarePackage FromBytes(byte[] image, byte[] signature)
        {
            if (image == null || image.Length == 0)
            {
                throw new InvalidDataException("Firmware image is empty.");
            }
            // An empty signature is folded to null so IsSigned and OTA_END see one form of
            // "unsigned".
            if (signature != null && signature.Length == 0)
            {
                signature = null;
            }
            // Same 80-byte limit as Load applies, so both paths refuse the same oversized
            // signatures.
            if (signature != null && signature.Length > 80)
            {
                throw new InvalidDataException("Signature is " + signature.Length
                    + " bytes, over the 80-byte limit the firmware accepts. This package is probably not ECDSA-P256 DER.");
            }
            string md5, sha;
            using (var md5Impl = MD5.Create())
            {
                md5 = ToHex(md5Impl.ComputeHash(image));
            }
            using (var sha256 = SHA256.Create())
            {
                sha = ToHex(sha256.ComputeHash(image));
            }
            return new FirmwarePackage(image, signature, md5, sha);
        }

        /// <summary>
        /// Parses a hex signature as the server returned it into raw DER bytes. A signature that is
        /// not valid hex — odd length or a stray character — is a corrupt manifest.
        /// Null or whitespace-only text returns null: an unsigned product.
        /// </summary>
        /// <exception cref="InvalidDataException">
        ///   The signature is not valid hex.
        /// </exception>
        public static byte[] SignatureFromHex(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return null;
            }
            var text = hex.Trim();
            // Checked before decoding so no half-built array is returned; e.g. 141 characters
            // throws.
            if (text.Length % 2 != 0)
            {
                throw new InvalidDataException("Signature from the server has an odd length ("
                    + text.Length + " hex characters). Its manifest is corrupt.");
            }
            var bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                int hi = HexDigit(text[i * 2]);
                int lo = HexDigit(text[i * 2 + 1]);
                if (hi < 0 || lo < 0)
                {
                    throw new InvalidDataException(
                        "Signature from the server holds a non-hex character. Its manifest is corrupt.");
                }
                // High nibble first: "3a" becomes 0x3A.
                bytes[i] = (byte)((hi << 4) | lo);
            }
            return bytes;
        }

        private static int HexDigit(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// Loads the image and, when one is at hand, its signature. Without a signature path, a file
        /// named <c>imagePath + ".sig"</c> is used if it exists.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="imagePath"/> is null or empty.</exception>
        /// <exception cref="FileNotFoundException">Either file is named but missing.</exception>
        /// <exception cref="InvalidDataException">The image is empty, or the signature is empty or too long.</exception>
        public static FirmwarePackage Load(string imagePath, string signaturePath)
        {
            if (string.IsNullOrEmpty(imagePath))
            {
                throw new ArgumentNullException("imagePath");
            }
            if (!File.Exists(imagePath))
            {
                throw new FileNotFoundException("Firmware image not found.", imagePath);
            }
            byte[] image = File.ReadAllBytes(imagePath);
            if (image.Length == 0)
            {
                throw new InvalidDataException("Firmware image is empty.");
            }

            // An explicitly given path must exist; the ".sig" neighbour is only used when it is
            // present.
            string signature = signaturePath;
            if (string.IsNullOrEmpty(signature))
            {
                string beside = imagePath + ".sig";
                signature = File.Exists(beside) ? beside : null;
            }

            byte[] sig = null;
            if (!string.IsNullOrEmpty(signature))
            {
                if (!File.Exists(signature))
                {
                    throw new FileNotFoundException("Signature file not found.", signature);
                }
                sig = File.ReadAllBytes(signature);
                // A signature file that exists but is empty is an error here, while FromBytes
                // treats empty as unsigned.
                if (sig.Length == 0)
                {
                    throw new InvalidDataException("Signature file is empty.");
                }
                // The firmware accepts at most 80 signature bytes; a real ECDSA-P256 DER signature
                // is 70-72 bytes, so this does not clip a genuine one.
                if (sig.Length > 80)
                {
                    throw new InvalidDataException("Signature is " + sig.Length
                        + " bytes, over the 80-byte limit the firmware accepts. This package is probably not ECDSA-P256 DER.");
                }
            }

            string md5;
            using (var md5Impl = MD5.Create())
            {
                md5 = ToHex(md5Impl.ComputeHash(image));
            }

            string sha256;
            using (var sha = SHA256.Create())
            {
                sha256 = ToHex(sha.ComputeHash(image));
            }
            return new FirmwarePackage(image, sig, md5, sha256);
        }

        /// <summary>
        /// Throws <see cref="InvalidDataException"/> when the loaded image does not match what the
        /// manifest described — size, MD5 or SHA-256. A null size or a null or empty hash skips
        /// that check.
        /// </summary>
        public void RequireMatches(int? expectedSize, string expectedMd5Hex, string expectedSha256Hex)
        {
            // The int? lets a manifest omit the size; comparing against Size catches a truncated
            // download before the hashes.
            if (expectedSize != null && expectedSize.Value != Size)
            {
                throw new InvalidDataException("Image size " + Size + " bytes does not match the manifest ("
                    + expectedSize.Value + " bytes).");
            }
            if (!string.IsNullOrEmpty(expectedMd5Hex)
                && !string.Equals(expectedMd5Hex.Trim(), Md5Hex, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Image MD5 does not match the manifest.");
            }
            if (!string.IsNullOrEmpty(expectedSha256Hex)
                && !string.Equals(expectedSha256Hex.Trim(), Sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Image SHA-256 does not match the manifest.");
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var hex = new char[bytes.Length * 2];
            const string digits = "0123456789abcdef";
            for (int i = 0; i < bytes.Length; i++)
            {
                // Upper nibble indexes the first digit, e.g. 0xF3 gives 'f' then '3'.
                hex[i * 2] = digits[bytes[i] >> 4];
                hex[i * 2 + 1] = digits[bytes[i] & 0x0F];
            }
            return new string(hex);
        }
    }
}
