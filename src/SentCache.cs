using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// The packages this user has sent, as last seen online, kept in the user cache so they can
    /// be found and searched offline. Search results are written from a pool thread while the
    /// session reads, so every member takes the lock.
    /// </summary>
    [XmlRoot("sent")]
    [SdxCacheFile("sent")]
    public class SentCache : INotifyChanged
    {
        private readonly List<MediaInfo> _items = new List<MediaInfo>();

        public event EventHandler Changed;

        [XmlElement("media")]
        public MediaInfo[] Items
        {
            get { lock (_items) { return _items.ToArray(); } }
            set { lock (_items) { _items.Clear(); _items.AddRange(value); } }
        }

        public void Add(MediaInfo item)
        {
            Update(item);
        }

        /// <summary>
        /// Adds the record, or replaces the one kept with the same media guid.
        /// </summary>
        public void Update(MediaInfo item)
        {
            lock (_items)
            {
                var index = _items.FindIndex(m => m.Id.MediaGuid == item.Id.MediaGuid);
                if (index < 0)
                    _items.Add(item);
                else
                    _items[index] = item;
                OnChanged();
            }
        }

        /// <summary>
        /// Takes search results in. The parts a search did not ask for stay as they were kept, so
        /// a search without contents keeps the contents known from registration.
        /// </summary>
        public void BulkUpdate(MediaInfo[] items, MediaInfoComponents components)
        {
            lock (_items)
            {
                foreach (var item in items)
                {
                    var cached = _items.Find(m => m.Id.MediaGuid == item.Id.MediaGuid);
                    if (cached == null)
                    {
                        _items.Add(item);
                        continue;
                    }
                    cached.DEMType = item.DEMType;
                    cached.RegistrationUtc = item.RegistrationUtc;
                    cached.LastAccessUtc = item.LastAccessUtc;
                    cached.Status = item.Status;
                    if (components.HasFlag(MediaInfoComponents.Properties))
                        cached.Properties = item.Properties;
                    if (components.HasFlag(MediaInfoComponents.Contents))
                        cached.Contents = item.Contents;
                    if (components.HasFlag(MediaInfoComponents.RequestSummary))
                        cached.PendingAccessRequests = item.PendingAccessRequests;
                }
                OnChanged();
            }
        }

        /// <summary>
        /// The kept record with every part known of it, or null.
        /// </summary>
        public MediaInfo GetMedia(MediaId id, MediaInfoComponents components)
        {
            lock (_items)
            {
                return _items.Find(m => m.Id.MediaGuid == id.MediaGuid);
            }
        }

        /// <summary>
        /// The kept records that match every clause of the query: HasPendingAccessRequests is 1
        /// while a package has pending requests, and a clause of another kind matches nothing.
        /// </summary>
        public MediaInfo[] SearchMedia(Query query, MediaInfoComponents components)
        {
            lock (_items)
            {
                return _items.Where(m => query.Expression.Clauses.All(c => c is IntMatchClause match
                    && match.Name == "HasPendingAccessRequests" && match.Value == (m.PendingAccessRequests > 0 ? 1 : 0))).ToArray();
            }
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
