using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudMounter.Mounter.Crypto
{
    public enum FolderState : byte { Decrypted, Unlocked, Locked }

    /// <summary>
    /// Encryption of the folders of a mounted drive; paths are relative to the drive, as "\Docs".
    /// </summary>
    public interface IFolderAPI
    {
        byte GetState(string path);
        Task<PasswordVerifier> GetPasswordVerifierAsync(string path);
        void Lock(string path);
        void Unlock(string path, string password);
        Task EncryptAsync(string path, string password, string hint, bool encryptFiles, bool encryptNames, CancellationToken ct, IProgress<Progress> progress);
        Task DecryptAsync(string path, string password, CancellationToken ct, IProgress<Progress> progress);
    }

    public sealed class Progress(int done, int total)
    {
        public int Done { get; } = done;
        public int Total { get; } = total;
    }

    /// <summary>
    /// The folder is not an encrypted one, or is one already.
    /// </summary>
    public sealed class InvalidFolderException(string path) : Exception(path);

    /// <summary>
    /// Kept in an encrypted folder: what tells a right password from a wrong one, and the hint.
    /// </summary>
    public sealed class PasswordVerifier
    {
        public string Hint { get; set; }
        public byte[] Salt { get; set; }
        public byte[] Check { get; set; }
        public bool Names { get; set; }

        public static PasswordVerifier Create(string password, string hint, bool names)
        {
            var verifier = new PasswordVerifier { Hint = hint, Salt = RandomNumberGenerator.GetBytes(16), Names = names };
            verifier.Check = CheckOf(verifier.DeriveKey(password));
            return verifier;
        }

        /// <summary>
        /// The folder's key, or null for a wrong password.
        /// </summary>
        public byte[]? Key(string password)
        {
            var key = DeriveKey(password);
            return CryptographicOperations.FixedTimeEquals(CheckOf(key), Check) ? key : null;
        }

        private byte[] DeriveKey(string password) => Rfc2898DeriveBytes.Pbkdf2(password, Salt, 100_000, HashAlgorithmName.SHA256, 32);

        private static byte[] CheckOf(byte[] key) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("CloudMounter"));
    }

    /// <summary>
    /// AES in counter mode: a random 16-byte IV, then the data XORed with the key stream, so the
    /// stored size is the plain size plus 16.
    /// </summary>
    internal static class Cipher
    {
        public const int IV_SIZE = 16;

        public static byte[] Encrypt(byte[] key, byte[] plain)
        {
            var result = new byte[IV_SIZE + plain.Length];
            RandomNumberGenerator.Fill(result.AsSpan(0, IV_SIZE));
            Xor(key, result.AsSpan(0, IV_SIZE).ToArray(), plain, result.AsSpan(IV_SIZE));
            return result;
        }

        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            if (data.Length < IV_SIZE) return [];
            var result = new byte[data.Length - IV_SIZE];
            Xor(key, data[..IV_SIZE], data.AsSpan(IV_SIZE), result);
            return result;
        }

        private static void Xor(byte[] key, byte[] iv, ReadOnlySpan<byte> input, Span<byte> output)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            var counter = new byte[IV_SIZE];
            for (int block = 0; block * IV_SIZE < input.Length; block++)
            {
                iv.CopyTo(counter, 0);
                BitConverter.TryWriteBytes(counter.AsSpan(8), BitConverter.ToInt64(iv, 8) + block);
                var stream = aes.EncryptEcb(counter, PaddingMode.None);
                for (int i = block * IV_SIZE; i < Math.Min(input.Length, (block + 1) * IV_SIZE); i++)
                    output[i] = (byte)(input[i] ^ stream[i - block * IV_SIZE]);
            }
        }
    }
}
