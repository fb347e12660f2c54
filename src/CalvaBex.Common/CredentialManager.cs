/*
 * Encrypts and decrypts strings with AES under one key built at type load, and checks remote
 * versions against per-platform minimums. Encrypt writes a random IV followed by the ciphertext
 * and Base64-encodes the pair, and decrypt splits that layout again, so both sides must use the
 * same key and IV length. Either method returns an empty string for empty input and for any
 * exception, which it logs first, so an empty result covers both cases. SettingsStorage uses this
 * pair to store ConnectionInfo passwords encrypted on disk.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalvaBex.Common
{
    public class CredentialManager
    {
        /// <summary>
        /// Eager singleton, built at type load. The private constructor makes Instance the only way
        /// in.
        /// </summary>
        private static readonly CredentialManager singletonInstance = new CredentialManager();
        /// <summary>
        /// SHA-256 yields 32 bytes, so Aes runs with a 256-bit key, shared by every encrypt and
        /// decrypt call.
        /// </summary>
        private static readonly byte[] sharedKey = SHA256Hash("CalvaBex-Shared-Credential-Key");
        /// <summary>
        /// Minimum remote versions accepted by IsLatestRemoteVersion, one per platform.
        /// </summary>
        private static readonly VersionInfo minWindowsVersion = new VersionInfo(1, 0, 240, 0);
        private static readonly VersionInfo minMacVersion = new VersionInfo(1, 0, 120, 0);

        public static CredentialManager Instance
        {
            get { return singletonInstance; }
        }

        private CredentialManager() { }

        public string encrypt(string plainText)
        {
            try
            {
                if (string.IsNullOrEmpty(plainText))
                {
                    return string.Empty;
                }

                using (Aes aes = Aes.Create())
                {
                    aes.Key = sharedKey;
                    // A fresh IV on each call makes the same text encrypt differently every time.
                    // The IV is stored in front of the ciphertext so decrypt can recover it.
                    aes.GenerateIV();
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                        byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                        // Layout is the IV, 16 bytes for AES's 128-bit block, then the ciphertext.
                        // For example, a 5-byte text pads to 16 bytes, giving 32 bytes in total
                        // and 44 Base64 characters.
                        byte[] result = new byte[aes.IV.Length + cipherBytes.Length];
                        Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                        Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);
                        return Convert.ToBase64String(result);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in encrypt: " + ex.Message);
            }
            return string.Empty;
        }

        public string decrypt(string cipherText)
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText))
                {
                    return string.Empty;
                }

                byte[] data = Convert.FromBase64String(cipherText);
                using (Aes aes = Aes.Create())
                {
                    // BlockSize is in bits, 128 for AES, so the IV is 16 bytes.
                    byte[] iv = new byte[aes.BlockSize / 8];
                    // Data must hold the IV plus at least one byte. Shorter input throws, is
                    // logged, and returns an empty string.
                    if (data.Length <= iv.Length)
                    {
                        throw new InvalidDataException("cipher text too short");
                    }

                    Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                    aes.Key = sharedKey;
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // Decrypts only the bytes after the IV prefix.
                        byte[] plainBytes = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                        return Encoding.UTF8.GetString(plainBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception in decrypt: " + ex.Message);
            }
            return string.Empty;
        }

        public bool IsLatestRemoteVersion(VersionInfo remoteVersion, PlatformType platform)
        {
            switch (platform)
            {
                case PlatformType.Windows:
                    // Written as "not less than" because VersionInfo defines only the < and >
                    // operators.
                    return !(remoteVersion < minWindowsVersion);
                case PlatformType.Mac:
                    return !(remoteVersion < minMacVersion);
            }

            LogWriter.Warning("Unknown remote platform: " + platform);
            return false;
        }

        private static byte[] SHA256Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }
    }
}
