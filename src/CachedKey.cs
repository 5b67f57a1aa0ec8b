using System;
using System.Linq;
using System.Xml.Serialization;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// Represents a cached decryption key.
    /// </summary>
    [XmlRoot("key")]
    public sealed class CachedKey : IDisposable
    {
        private Secret _key;
        private KeyIdentifier _id;
        private bool _disposed;

        /// <summary>
        /// Constructor, needed for serialization, not for general use.
        /// </summary>
        public CachedKey() { }

        public CachedKey(KeyIdentifier keyId, Secret key, KeyRestrictions restrictions)
            : this(keyId, key, restrictions, false)
        {
        }

        public CachedKey(KeyIdentifier keyId, Secret key, KeyRestrictions restrictions, Boolean persist)
        {
            _id = keyId;
            // Protect is applied to the result of Copy rather than to the passed secret, and this
            // object owns that result and disposes it.
            _key = key.Copy().Protect();
            Restrictions = restrictions;
            IsPersistent = persist;
        }

        /// <summary>
        /// Whether the key is persistent
        /// </summary>
        public Boolean IsPersistent { get; set; }

        /// <summary>
        /// The keyRestrictions of the cached key
        /// </summary>
        [XmlElement("keyRestrictions")]
        public KeyRestrictions Restrictions { get; set; }

        /// <summary>
        /// The id of the cached key
        /// </summary>
        [XmlElement("id")]
        public KeyIdentifier Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The key data, base64 encoded when serialized
        /// </summary>
        [XmlElement("dek")]
        public SecretSerializerUnprotectedBase64 _x_key
        {
            get { return new SecretSerializerUnprotectedBase64(_key); }
            // A key loaded from XML is kept in protected form, the same as one passed to the
            // constructor.
            set { _key = value.Secret.Copy().Protect(); }
        }

        /// <summary>
        /// Restrictions (validUntil=yyyy-xx... in key restrictions)
        /// </summary>
        [XmlElement("restrictions")]
        public Restriction[] RestrictionList { get; set; }

        /// <summary>
        /// CreatorInfo (blob,created,creator in key restrictions)
        /// </summary>
        [XmlElement("creatorInfo")]
        public CreatorInfo CreatorInfo { get; set; }

        /// <summary>
        /// The description
        /// </summary>
        [XmlElement("description")]
        public String Description { get; set; }

        /// <summary>
        /// A protected copy of the key value.
        /// </summary>
        public Secret Key
        {
            // Callers get the held instance itself, so it is no longer usable once this object is
            // disposed.
            get { return _key; }
        }

        /// <summary>
        /// Whether the key is still valid (viz not expired)
        /// </summary>
        public Boolean IsValid
        {
            // No restrictions means the key never expires.
            get { return Restrictions == null || !Restrictions.IsExpired; }
        }

        public override String ToString()
        {
            return String.Format("Id={0} Persistent={1}", _id, IsPersistent);
        }

        /// <summary>
        /// Dispose the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the object - this only releases native resources and does not throw.
        /// </summary>
        /// <param name="disposing">true if Dispose was explicitly called (vs. from the finalizer), false otherwise.</param>
        private void Dispose(Boolean disposing)
        {
            // Repeat calls do nothing, so the key is disposed at most once.
            if (!_disposed)
            {
                // On the finalizer path nothing is released.
                if (disposing)
                {
                    // Key is null when the parameterless constructor was used and no key was set,
                    // as with an XML element without a key.
                    if (Key != null)
                        Key.Dispose();
                }
            }
            _disposed = true;
        }
    }
}
