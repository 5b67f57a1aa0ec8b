using System.Collections.Generic;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// The keys handed out in this session, kept in memory only.
    /// </summary>
    public class TemporaryKeyCache
    {
        private readonly Dictionary<KeyIdentifier, CachedKey> _keys = new Dictionary<KeyIdentifier, CachedKey>();

        public void CacheKey(KeyIdentifier id, Secret key, Restriction[] restrictionList)
        {
            lock (_keys)
            {
                _keys[id] = new CachedKey(id, key, null) { RestrictionList = restrictionList };
            }
        }

        /// <summary>
        /// Null when no key is kept for the id.
        /// </summary>
        public CachedKey GetKey(KeyIdentifier id)
        {
            CachedKey key;
            lock (_keys)
            {
                _keys.TryGetValue(id, out key);
            }
            return key;
        }
    }
}
