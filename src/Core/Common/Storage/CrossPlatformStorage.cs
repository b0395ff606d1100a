/*
 * Keeps each value as JSON in its own file named <key>.dat under the application storage
 * directory, encrypted with AES-CBC. Each file starts with a random 16-byte IV. The 32-byte key is
 * read from machine.key, and a new one is generated and written when that file is missing,
 * unreadable or the wrong length. Each write is finished in a .tmp file before it replaces the
 * data file. Decryption failures surface as StorageDecryptionException and key failures as
 * MachineKeyUnavailableException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CyreTra.Core.Common.Storage
{
    /// <summary>
    /// Key/value store under the application storage directory: each key is one file
    /// &lt;key&gt;.dat holding the JSON of its value, encrypted with AES under a per-machine key
    /// (machine.key beside the data, created on first use).
    /// </summary>
    public static class CrossPlatformStorage
    {
        private const string KeyFileName = "machine.key";
        private static readonly object KeyLock = new object();

        public static async Task StoreDataAsync<T>(string key, T data)
        {
            // Null data is written as the JSON null, which a later read turns back into the
            // default value.
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            var path = GetDataPath(key);
            var temp = path + ".tmp";
            await File.WriteAllBytesAsync(temp, Encrypt(plain)).ConfigureAwait(false);
            // Overwrite is true, so an existing data file is replaced by the finished temp file.
            File.Move(temp, path, true);
        }

        /// <summary>
        /// A missing key gives <paramref name="defaultValue"/>; a file that cannot be decrypted
        /// throws <see cref="StorageDecryptionException"/>.
        /// </summary>
        public static async Task<T> RetrieveDataAsync<T>(string key, T defaultValue = default)
        {
            var path = GetDataPath(key);
            if (!File.Exists(path))
                return defaultValue;

            var json = Encoding.UTF8.GetString(Decrypt(await File.ReadAllBytesAsync(path).ConfigureAwait(false)));
            var value = JsonConvert.DeserializeObject<T>(json);
            // A stored JSON null also yields defaultValue.
            return value == null ? defaultValue : value;
        }

        public static bool DataExists(string key) => File.Exists(GetDataPath(key));

        public static void DeleteData(string key)
        {
            var path = GetDataPath(key);
            if (File.Exists(path))
                File.Delete(path);
        }

        private static string GetDataPath(string key)
        {
            // Blank keys and keys containing characters not allowed in file names, such as path
            // separators, are rejected, so a key always names a file directly in the storage
            // directory.
            if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Invalid storage key: " + key, nameof(key));
            return Path.Combine(StoragePathProvider.GetApplicationStorageDirectory(), key + ".dat");
        }

        private static byte[] Encrypt(byte[] plain)
        {
            using var aes = Aes.Create();
            aes.Key = GetMachineKey();
            // Each write uses a fresh IV, so the file layout is the 16-byte IV followed by the
            // ciphertext.
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(plain, aes.IV);
            var result = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(result, 0);
            cipher.CopyTo(result, aes.IV.Length);
            return result;
        }

        private static byte[] Decrypt(byte[] stored)
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = GetMachineKey();
                // A file shorter than 16 bytes makes AsSpan throw ArgumentOutOfRangeException, an
                // ArgumentException, which is reported as a decryption failure.
                var iv = stored.AsSpan(0, 16).ToArray();
                return aes.DecryptCbc(stored.AsSpan(16), iv);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException)
            {
                throw new StorageDecryptionException("Stored data could not be decrypted.", ex);
            }
        }

        private static byte[] GetMachineKey()
        {
            // The lock stops two first-use callers from generating and writing two different keys.
            lock (KeyLock)
            {
                var keyPath = Path.Combine(StoragePathProvider.GetApplicationStorageDirectory(), KeyFileName);
                Exception readError = null;
                try
                {
                    if (File.Exists(keyPath))
                    {
                        var existing = File.ReadAllBytes(keyPath);
                        // A key file of any other length is replaced by a new key, after which
                        // data written under the old key no longer decrypts.
                        if (existing.Length == 32)
                            return existing;
                    }
                }
                catch (Exception ex)
                {
                    readError = ex;
                }

                try
                {
                    var fresh = RandomNumberGenerator.GetBytes(32);
                    File.WriteAllBytes(keyPath, fresh);
                    return fresh;
                }
                catch (Exception writeError)
                {
                    // When both the read and the write failed, the inner exception keeps both
                    // errors.
                    throw new MachineKeyUnavailableException("No machine key could be read or written.",
                        readError == null ? writeError : new AggregateException(readError, writeError));
                }
            }
        }
    }
}
