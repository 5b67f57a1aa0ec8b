// Stand-in for the outside crypto library, which can't be had here: a secret held in memory,
// masked while protected. DPAPI is not on this machine, so nothing is encrypted.
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Obrabex.Common.Crypto
{
    public enum SecretProtection
    {
        DPAPI
    }

    public sealed class Secret : IDisposable
    {
        private readonly byte[] _bytes;
        private byte[] _mask;

        public Secret(byte[] value)
        {
            _bytes = (byte[])value.Clone();
        }

        public Secret Copy()
        {
            return new Secret(GetBytes());
        }

        /// <summary>
        /// Masks the bytes in memory with a random pad and returns this instance.
        /// </summary>
        public Secret Protect()
        {
            if (_mask == null)
            {
                _mask = RandomNumberGenerator.GetBytes(_bytes.Length);
                Mask(_bytes);
            }
            return this;
        }

        /// <summary>
        /// The plain bytes, in a new array.
        /// </summary>
        public byte[] GetBytes()
        {
            var plain = (byte[])_bytes.Clone();
            if (_mask != null)
                Mask(plain);
            return plain;
        }

        public void Dispose()
        {
            Array.Clear(_bytes);
            if (_mask != null)
                Array.Clear(_mask);
        }

        private void Mask(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] ^= _mask[i];
        }
    }

    /// <summary>
    /// Serializes a secret as the base64 text of its plain bytes.
    /// </summary>
    public class SecretSerializerUnprotectedBase64
    {
        public SecretSerializerUnprotectedBase64() { }

        public SecretSerializerUnprotectedBase64(Secret secret)
        {
            Secret = secret;
        }

        [XmlIgnore]
        public Secret Secret { get; private set; }

        [XmlText]
        public string Base64
        {
            get { return Convert.ToBase64String(Secret.GetBytes()); }
            set { Secret = new Secret(Convert.FromBase64String(value)); }
        }
    }

    /// <summary>
    /// Carries a secret to the server with the protection it is to be sent under.
    /// </summary>
    public class SecretSerializerProtected
    {
        public SecretSerializerProtected(Secret secret, SecretProtection protection)
        {
            Secret = secret;
            Protection = protection;
        }

        public Secret Secret { get; private set; }
        public SecretProtection Protection { get; private set; }
    }
}
