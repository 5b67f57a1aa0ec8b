using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// The keys kept across sessions in the user cache, one for each key id. A key is given out
    /// only while it is valid.
    /// </summary>
    [XmlRoot("keys")]
    [SdxCacheFile("keys")]
    public class KeyManager : INotifyChanged
    {
        private readonly List<CachedKey> _keys = new List<CachedKey>();

        public event EventHandler Changed;

        [XmlElement("key")]
        public CachedKey[] Items
        {
            get { lock (_keys) { return _keys.ToArray(); } }
            set { lock (_keys) { _keys.Clear(); _keys.AddRange(value); } }
        }

        /// <summary>
        /// Keeps the key to persist, in place of any earlier one with the same id.
        /// </summary>
        public void CacheKey(KeyIdentifier id, Secret key, KeyRestrictions restrictions, Restriction[] restrictionList)
        {
            lock (_keys)
            {
                _keys.RemoveAll(k => id.Equals(k.Id));
                _keys.Add(new CachedKey(id, key, restrictions, true) { RestrictionList = restrictionList });
            }
            OnChanged();
        }

        /// <summary>
        /// Null when no key is kept for the id, or the kept one has expired.
        /// </summary>
        public CachedKey GetKey(KeyIdentifier id)
        {
            lock (_keys)
            {
                return _keys.Find(k => id.Equals(k.Id) && k.IsValid);
            }
        }

        public void RemoveKey(KeyIdentifier id)
        {
            int removed;
            lock (_keys)
            {
                removed = _keys.RemoveAll(k => id.Equals(k.Id));
            }
            if (removed > 0)
                OnChanged();
        }

        private void OnChanged()
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }
    }
}
