// Stand-in for the connection point server, which can't be had here: one user's data, packages
// and uploaded envelopes kept in memory. Keys are kept as given (no DPAPI), a history search
// returns every recorded access and request of the package whatever its query, and Unreachable
// makes every call fail as an unreachable server does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    public class InMemoryServiceConnection : IServiceConnection
    {
        private readonly Object _gate = new Object();
        private readonly Dictionary<Guid, Package> _packages = new Dictionary<Guid, Package>();
        private readonly List<Envelope> _envelopes = new List<Envelope>();
        private byte[] _encryptedEntropy;
        private int _entropyVersion;
        private byte[] _userSettings;
        private int _settingsVersion;

        /// <summary>
        /// While set, every call throws WebException.
        /// </summary>
        public bool Unreachable { get; set; }

        public string BaseAddress { get; set; } = "http://localhost/cp";
        public long MaxUploadSize { get; set; } = 1 << 20;

        /// <summary>
        /// Given with every key handed out; null: the key may not be cached.
        /// </summary>
        public DateTime? CacheUntilUtc { get; set; }

        public UserAccountInfo AccountInformation { get; set; }
        public BillingInfo BillingInfo { get; set; }
        public Policy[] Policies { get; set; } = new Policy[0];
        public List<PolicyNote> PolicyNotes { get; } = new List<PolicyNote>();

        /// <summary>
        /// The restrictions handed out with a package's key, by media guid.
        /// </summary>
        public Dictionary<Guid, Restriction[]> Restrictions { get; } = new Dictionary<Guid, Restriction[]>();

        /// <summary>
        /// Setting it makes a new entropy version.
        /// </summary>
        public byte[] EncryptedEntropy
        {
            get { return _encryptedEntropy; }
            set { lock (_gate) { _encryptedEntropy = value; _entropyVersion++; } }
        }

        /// <summary>
        /// The user's settings blob; setting it makes a new settings version.
        /// </summary>
        public byte[] UserSettings
        {
            get { return _userSettings; }
            set { StoreUserSettings(value); }
        }

        public SynchronisationUpdate Synchronize(SynchronisationVersion version, string[] activePolicyIds)
        {
            Reach();
            lock (_gate)
            {
                var update = new SynchronisationUpdate
                {
                    Version = new SynchronisationVersion { EEVersion = _entropyVersion, SettingsVersion = _settingsVersion }
                };
                if (version == null || version.EEVersion != _entropyVersion)
                    update.EE = _encryptedEntropy;
                if (version == null || version.SettingsVersion != _settingsVersion)
                    update.UserSettings = _userSettings;
                if (version == null)
                {
                    update.AccountInformation = AccountInformation;
                    update.BillingInfo = BillingInfo;
                }
                if (!Policies.Where(p => p.IsActive).Select(p => p.Id).SequenceEqual(activePolicyIds))
                    update.Policies = Policies;
                return update;
            }
        }

        public int SaveUserSettings(byte[] userSettings)
        {
            Reach();
            return StoreUserSettings(userSettings);
        }

        public string Ping()
        {
            Reach();
            return DateTime.UtcNow.ToString("o");
        }

        public MediaInfo Register(DEMType demType, MediaId mid, MediaProperties properties, SecretSerializerProtected key, MediaContents contents)
        {
            Reach();
            var package = new Package
            {
                Info = Clone(new MediaInfo { Id = mid, DEMType = demType, Properties = properties, Contents = contents, RegistrationUtc = DateTime.UtcNow, Status = MediaStatus.Enabled }),
                Key = key.Secret.Copy()
            };
            _packages[mid.MediaGuid] = package;
            return Copy(package, MediaInfoComponents.Properties | MediaInfoComponents.RequestSummary);
        }

        public UploadLocation ConfirmUploadLocation(DEMType demType, MediaId mid, MediaProperties properties, MediaContents contents)
        {
            Reach();
            return new UploadLocation { Url = BaseAddress + "/upload/" + demType + "/" + mid.MediaGuid + "/" + Uri.EscapeDataString(contents.MediaLabel ?? "") };
        }

        /// <summary>
        /// Replaces the package's properties and deletes the named access requests.
        /// </summary>
        public MediaInfo UpdateProperties(MediaId mid, MediaProperties properties, Guid[] requestsToDelete)
        {
            var package = Find(mid);
            package.Info.Properties = Clone(properties);
            foreach (var requestId in requestsToDelete ?? new Guid[0])
                package.PendingRequests.Remove(requestId);
            return Copy(package, MediaInfoComponents.All);
        }

        public MediaInfo SetMediaStatus(MediaId mid, MediaStatus status)
        {
            var package = Find(mid);
            package.Info.Status = status;
            return Copy(package, MediaInfoComponents.All);
        }

        /// <summary>
        /// Keeps the packages that match every IntMatchClause of the query; HasPendingAccessRequests
        /// is 1 while a package has pending requests.
        /// </summary>
        public MediaSearchResult Search(Query query, MediaInfoComponents components, MediaSearchFlags flags)
        {
            Reach();
            var found = _packages.Values
                .Where(p => query.Expression.Clauses.All(c => c is IntMatchClause match && match.Name == "HasPendingAccessRequests" && match.Value == (p.PendingRequests.Count > 0 ? 1 : 0)))
                .Select(p => Copy(p, components))
                .ToArray();
            return new MediaSearchResult { TotalRecords = found.Length, Data = flags.HasFlag(MediaSearchFlags.CountOnly) ? null : found };
        }

        public MediaSearchHistoryResult SearchMediaHistory(MediaId mid, Query query, MediaSearchFlags flags)
        {
            var history = Find(mid).History.ToArray();
            return new MediaSearchHistoryResult { TotalRecords = history.Length, Data = flags.HasFlag(MediaSearchFlags.CountOnly) ? null : history };
        }

        public MediaInfo FindMedia(MediaId mid, MediaInfoComponents components)
        {
            return Copy(Find(mid), components);
        }

        public Guid SendAccessRequest(MediaId mid, string message, bool notifyOnDecision)
        {
            var package = Find(mid);
            var requestId = Guid.NewGuid();
            package.PendingRequests.Add(requestId);
            package.History.Add(new MediaHistoryEntry { Utc = DateTime.UtcNow, Action = "Request " + requestId + ": " + message });
            return requestId;
        }

        public string GetWebReplyUrl(string mediaLabel, MediaAccessInfo info, byte[] originalMessageBody)
        {
            return GetWebReplyUrl() + "?label=" + Uri.EscapeDataString(mediaLabel) + "&status=" + info.Status + "&length=" + originalMessageBody.Length;
        }

        public string GetWebReplyUrl()
        {
            Reach();
            return BaseAddress + "/reply";
        }

        public MediaAccessInfo AccessMedia(MediaId mid)
        {
            return Access(mid, "Access");
        }

        public MediaAccessInfo AccessMediaEx(MediaAccessRequest request)
        {
            return Access(request.MediaId, "Access accepting " + String.Join(",", request.AcceptedPolicyIds));
        }

        public PolicyNote[] GetPolicyNotes(MediaId mid, string[] policyNoteIds)
        {
            Reach();
            return PolicyNotes.Where(n => policyNoteIds.Contains(n.Id)).ToArray();
        }

        /// <summary>
        /// An envelope is known by its first bytes: the newest one whose received bytes agree with
        /// envelopeData over their common length.
        /// </summary>
        public EnvelopeInfo Gateway_GetEnvelopeInfo(byte[] envelopeData, byte[] packageKey)
        {
            Reach();
            var found = _envelopes.LastOrDefault(e =>
            {
                var received = e.Data.ToArray();
                var length = Math.Min(received.Length, envelopeData.Length);
                return length > 0 && received.AsSpan(0, length).SequenceEqual(envelopeData.AsSpan(0, length));
            });
            return new EnvelopeInfo { ReceivedBytes = found == null ? 0 : found.Data.Length, IsComplete = found != null && found.Complete };
        }

        public long Gateway_GetMaxUploadSize()
        {
            Reach();
            return MaxUploadSize;
        }

        /// <summary>
        /// A chunk at offset 0 starts a new envelope; later chunks are written into the newest.
        /// </summary>
        public void Gateway_UploadEnvelope(byte[] envelope, long offset, bool final)
        {
            Reach();
            if (offset + envelope.Length > MaxUploadSize)
                throw new ArgumentOutOfRangeException("offset", "The envelope would pass the maximum upload size");
            if (offset == 0 || _envelopes.Count == 0)
                _envelopes.Add(new Envelope());
            var current = _envelopes[_envelopes.Count - 1];
            current.Data.Position = offset;
            current.Data.Write(envelope, 0, envelope.Length);
            current.Complete = final;
        }

        private MediaAccessInfo Access(MediaId mid, string action)
        {
            var package = Find(mid);
            if (package.Info.Status != MediaStatus.Enabled)
                throw new ConnectionPointException(CPFaultCode.AccessDenied, CPFaultSubCode.InappropriateMediaState);
            package.Info.LastAccessUtc = DateTime.UtcNow;
            package.History.Add(new MediaHistoryEntry { Utc = DateTime.UtcNow, Action = action });
            Restriction[] restrictions;
            Restrictions.TryGetValue(mid.MediaGuid, out restrictions);
            return new MediaAccessInfo { Key = package.Key.Copy(), Status = package.Info.Status, RestrictionList = restrictions, CacheUntilUtc = CacheUntilUtc };
        }

        private int StoreUserSettings(byte[] userSettings)
        {
            lock (_gate)
            {
                _userSettings = userSettings;
                return ++_settingsVersion;
            }
        }

        private Package Find(MediaId mid)
        {
            Reach();
            Package package;
            if (!_packages.TryGetValue(mid.MediaGuid, out package))
                throw new ConnectionPointException(CPFaultCode.InvalidParameter, CPFaultSubCode.UnknownMedia);
            return package;
        }

        private void Reach()
        {
            if (Unreachable)
                throw new WebException("The connection point server is unreachable", WebExceptionStatus.ConnectFailure);
        }

        /// <summary>
        /// The kept record with only the asked components, as a copy the caller may change.
        /// </summary>
        private static MediaInfo Copy(Package package, MediaInfoComponents components)
        {
            var info = Clone(package.Info);
            info.PendingAccessRequests = components.HasFlag(MediaInfoComponents.RequestSummary) ? package.PendingRequests.Count : 0;
            if (!components.HasFlag(MediaInfoComponents.Properties))
                info.Properties = null;
            if (!components.HasFlag(MediaInfoComponents.Contents))
                info.Contents = null;
            return info;
        }

        private static T Clone<T>(T value)
        {
            var serializer = new XmlSerializer(typeof(T));
            var text = new StringWriter();
            serializer.Serialize(text, value);
            return (T)serializer.Deserialize(new StringReader(text.ToString()));
        }

        private class Package
        {
            public MediaInfo Info;
            public Secret Key;
            public readonly List<Guid> PendingRequests = new List<Guid>();
            public readonly List<MediaHistoryEntry> History = new List<MediaHistoryEntry>();
        }

        private class Envelope
        {
            public readonly MemoryStream Data = new MemoryStream();
            public bool Complete;
        }
    }
}
