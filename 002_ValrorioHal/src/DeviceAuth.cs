using System;
using System.Security.Cryptography;
using Valrorio.Hal.Protocol;
using static Valrorio.Hal.Protocol.Payloads;

namespace Valrorio.Hal
{
    /// <summary>
    /// Checks a device's AUTH_RESULT against K_app and, when it matches, derives the session key.
    ///
    /// The exchange
    /// ------------
    /// <code>
    ///   signature_app   = HMAC-SHA256(K_app, nonce_app || nonce_device || UUID)
    ///   session_key     = HMAC-SHA256(K_app, nonce_app || nonce_device)
    /// </code>
    ///
    /// Create one per probe. After <see cref="Clear"/> the instance refuses every further
    /// completion.
    /// </summary>
    public sealed class DeviceAuth
    {
        private readonly byte[] _appKey;
        private bool _cleared;

        /// <param name="appKey">The 32-byte K_app. Copied; the caller's buffer is not retained.</param>
        /// <exception cref="ArgumentException">
        ///   <paramref name="appKey"/> is not exactly 32 bytes.
        /// </exception>
        public DeviceAuth(byte[] appKey)
        {
            if (appKey == null || appKey.Length != 32)
            {
                throw new ArgumentException("K_app must be 32 bytes.", nameof(appKey));
            }
            // Cloned so that Clear zeroes only this instance's copy and later changes to the
            // caller's array have no effect.
            _appKey = (byte[])appKey.Clone();
        }

        /// <summary>
        /// K_session = HMAC(K_app, nonce_app || nonce_device), null until authenticated. Wipe it with
        /// <see cref="Clear"/> once the session stops.
        /// </summary>
        public byte[] SessionKey { get; private set; }

        /// <summary>True once the device's signature checked out and the session key exists.</summary>
        public bool IsAuthenticated => SessionKey != null;

        /// <summary>32 bytes from the OS CSPRNG.</summary>
        public static byte[] NewNonce()
        {
            var nonce = new byte[32];
            // A new generator per call; the nonce must be fresh for every AUTH_REQ or the session
            // key repeats.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }
            return nonce;
        }

        /// <summary>
        /// Verifies the device's AUTH_RESULT and, on a match, derives K_session. Any wrong length,
        /// an unsupported scheme or a signature mismatch returns false. Once true,
        /// <see cref="SessionKey"/> holds K_session.
        /// </summary>
        /// <param name="scheme">Scheme the AUTH_REQ announced; only HMAC-SHA256 is accepted.</param>
        /// <param name="uuid">16 raw UUID bytes.</param>
        /// <param name="nonceApp">The nonce_app this session announced in AUTH_REQ.</param>
        /// <param name="result">The device's AUTH_RESULT payload.</param>
        public bool Complete(AuthScheme scheme, byte[] uuid, byte[] nonceApp, AuthResultMessage result)
        {
            // Any key from an earlier completion is wiped before the checks, so a failed retry
            // never leaves the previous session key usable.
            ClearKey();
            // Checked after the wipe so a cleared instance still ends with no session key; K_app
            // is already zeroed at this point and must not be used.
            if (_cleared)
            {
                return false;
            }
            if (uuid == null || uuid.Length != 16)
            {
                return false;
            }
            if (nonceApp == null || nonceApp.Length != 32)
            {
                return false;
            }
            if (result == null || result.NonceDevice == null || result.Signature == null)
            {
                return false;
            }
            if (result.NonceDevice.Length != 32)
            {
                return false;
            }
            if (scheme != AuthScheme.HmacSha256)
            {
                // Only HMAC is wired here.
                return false;
            }

            // Layout is nonce_app at 0..31, nonce_device at 32..63, UUID at 64..79; the device
            // signs the same order, so reordering breaks every match.
            var transcript = new byte[80];
            Buffer.BlockCopy(nonceApp, 0, transcript, 0, 32);
            Buffer.BlockCopy(result.NonceDevice, 0, transcript, 32, 32);
            Buffer.BlockCopy(uuid, 0, transcript, 64, 16);

            byte[] computed;
            using (var hmac = new HMACSHA256(_appKey))
            {
                computed = hmac.ComputeHash(transcript);
            }
            // FixedTimeEquals returns false for a length mismatch, so a signature of any other
            // length than 32 bytes fails here.
            if (!ConstantTimeEquals(computed, result.Signature))
            {
                return false;
            }

            // Same two nonces without the UUID, so the session key differs from the signature even
            // though both use K_app.
            var sessionTranscript = new byte[64];
            Buffer.BlockCopy(nonceApp, 0, sessionTranscript, 0, 32);
            Buffer.BlockCopy(result.NonceDevice, 0, sessionTranscript, 32, 32);
            using (var hmac = new HMACSHA256(_appKey))
            {
                SessionKey = hmac.ComputeHash(sessionTranscript);
            }
            return true;
        }

        /// <summary>
        /// Zeroes K_app and the session key in place. Harmless to call more than once.
        /// </summary>
        public void Clear()
        {
            ClearKey();
            // Zeroes the copy taken in the constructor; the caller's buffer is untouched.
            WipeBytes(_appKey);
            _cleared = true;
        }

        private void ClearKey()
        {
            // Wipes the array itself before dropping the reference, so a caller still holding
            // SessionKey sees zeros.
            if (SessionKey != null)
            {
                WipeBytes(SessionKey);
            }
            SessionKey = null;
        }

        private static bool ConstantTimeEquals(byte[] left, byte[] right)
        {
            return CryptographicOperations.FixedTimeEquals(left, right);
        }

        private static void WipeBytes(byte[] buffer)
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }
}
