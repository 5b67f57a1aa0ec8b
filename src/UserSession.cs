/*
 * Holds one user's client session with a remote service and routes its work either to the server,
 * through a connection factory, or to the user's local cache, depending on an Online/Offline
 * state. Synchronise pulls a versioned update from the server and applies its entropy, policy,
 * account, billing and settings parts to the session. Edits to the address book or upload servers
 * mark settings dirty, and a one-second timer uploads them while online; a flag set during
 * Synchronise keeps edits applied by the sync from being marked. The key manager, policy note
 * cache, transfer objects, address book and upload servers are loaded lazily from the user cache
 * the factory supplies, so ConnectionFactory must be set before any of them is read. Package
 * access stores keys in an in-memory cache and, when the server sends an expiry, in the persistent
 * key manager, which is the fallback when the server cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.Common;
using LookupSearchClause = Obrabex.Sdx.ClientServer.CommonData.Search.LookupSearchClause;
using Query = Obrabex.Sdx.ClientServer.CommonData.Search.Query;
using Expression = Obrabex.Sdx.ClientServer.CommonData.Search.Expression;
using Subexpression = Obrabex.Sdx.ClientServer.CommonData.Search.Subexpression;
using IntMatchClause = Obrabex.Sdx.ClientServer.CommonData.Search.IntMatchClause;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// When XmlSerializer creates this type it uses the parameterless constructor, so a
    /// deserialized session has no connection factory until ConnectionFactory is assigned.
    /// </summary>
    [XmlRoot("userConfiguration")]
    public class UserSession : IDisposable
    {
        public event EventHandler ConnectionTypeChanged;
        public event EventHandler PendingRequestCountChanged;
        public event EventHandler<EntropyChangedEventArgs> EntropyChanged;
        /// <summary>
        /// Filled on each successful server access in AccessPackage, and read back only when a
        /// caller passes checkTempCache.
        /// </summary>
        private TemporaryKeyCache _tempKeyCache = new TemporaryKeyCache();
        private IConnectionFactory _factory;
        /// <summary>
        /// Set by OnSettingsChanged outside a sync, cleared by UploadSettings just before it
        /// uploads, and set again if that upload cannot connect.
        /// </summary>
        private bool _userSettingsDirty;
        private ConnectionType _connectionType;
        private int _pendingRequestCount;
        private readonly Object _pendingLock = new Object();
        private KeyManager _keys;
        private TransferCredentials _credentials;
        private TransferCache _transferCache;
        private AddressBook _addressbook;
        private UploadServerManager _serverCache;
        private PolicyNoteCache _policyCache;
        /// <summary>
        /// True only while Synchronise runs, so the address book and upload server changes it
        /// applies are not marked for upload.
        /// </summary>
        private bool _syncInProgress;
        /// <summary>
        /// Ticks every 1000 ms; System.Timers.Timer raises Elapsed on a thread pool thread, so
        /// uploads run off the caller's thread.
        /// </summary>
        private readonly System.Timers.Timer _syncTimer = new System.Timers.Timer(1000);
        /// <summary>
        /// 0 means free and 1 means a tick is running; a tick that finds 1 is skipped, not queued.
        /// </summary>
        private int _syncTimerSpinLock;
        /// <summary>
        /// Kept only in encrypted form; UserEntropy decrypts it through the factory on each read.
        /// While it is null, Synchronise clears the entropy version it sends.
        /// </summary>
        private byte[] _encryptedEntropy;
        private DateTime _nextReconnectAttempt = DateTime.UtcNow;
        private bool _disposed;

        internal Boolean ForceOfflineMode { get; set; }

        /// <summary>
        /// The timer starts here, so ticks begin before any factory is assigned; a tick does work
        /// only while ConnectionType reads Online.
        /// </summary>
        public UserSession()
        {
            Policies = new PolicySet();
            _syncTimer.Elapsed += OnSyncTimerElapsed;
            _syncTimer.Start();
        }

        public UserSession(IConnectionFactory factory) : this()
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            ConnectionFactory = factory;
        }

        /// <summary>
        /// Returns true when the update changed entropy, policies, account information or user
        /// settings; an update that carries only billing information leaves the result false. A
        /// WebException switches the session to Offline and is rethrown, while other exceptions
        /// propagate with the connection type unchanged. Version is replaced only after every part
        /// is applied, so a failure partway keeps the old version for the next attempt.
        /// </summary>
        public Boolean Synchronise()
        {
            Boolean result = false;
            try
            {
                // lastSyncVersion names the same object as Version, so clearing EEVersion here
                // changes what the Synchronize call sends.
                SynchronisationVersion lastSyncVersion = Version;
                // Ensure full EE is returned if we no longer have entropy
                if (_encryptedEntropy == null && lastSyncVersion != null)
                    lastSyncVersion.EEVersion = null;

                // Set before any server call so that AddressBook.Sync and the upload server refill
                // below do not mark settings dirty; the finally block clears it on every exit
                // path.
                _syncInProgress = true;
                var connection = ConnectionFactory.GetConnection();
                // The current version and the ids of the active policies go to the server; the
                // code below treats each null part of the returned update as nothing to apply.
                var syncUpdate = connection.Synchronize(Version, Policies.GetActiveIds());
                if (syncUpdate.EE != null)
                {
                    SetEntropy(syncUpdate.EE);
                    System.Diagnostics.Trace.WriteLine("[UserSession:Sync] User entropy has changed");
                    result = true;
                }
                if (Policies.Update(syncUpdate))
                    result = true;
                if (syncUpdate.AccountInformation != null)
                {
                    UserAccountInformation = syncUpdate.AccountInformation;
                    result = true;
                }
                if (syncUpdate.BillingInfo != null)
                {
                    BillingInfo = syncUpdate.BillingInfo;
                }
                if (syncUpdate.UserSettings != null)
                {
                    System.Diagnostics.Trace.WriteLine("[UserSession::Synchronise] Updating UserSettings");

                    // If the blob does not deserialize into settings, nothing is applied, but the
                    // result still becomes true.
                    var userSettings = UserSettings.Deserialize(syncUpdate.UserSettings);
                    if (userSettings != null)
                    {
                        AddressBook.Sync(userSettings.AddressBook);

                        // A settings blob without an upload server list leaves the current servers
                        // in place; otherwise the list is cleared and refilled from the blob.
                        if (userSettings.UploadServers != null)
                        {
                            UploadServers.ClearAll();
                            UploadServers.AddRange(userSettings.UploadServers.Items);
                        }
                    }

                    result = true;
                }
                Version = syncUpdate.Version;

                // Reached only when every step succeeded; the setter raises ConnectionTypeChanged
                // only if the session was not already Online.
                ConnectionType = ConnectionType.Online;
            }
            catch (WebException) // could not connect
            {
                ConnectionType = ConnectionType.Offline;
                throw;
            }
            finally
            {
                _syncInProgress = false;
            }
            return result;
        }

        /// <summary>
        /// Runs on the timer thread. Sends the address book and upload servers as one settings
        /// blob. The dirty flag clears before the blob is built, so a change made during the upload
        /// marks it again, and an upload that cannot connect sets it back, so it is tried again on
        /// a later tick once the session is back online.
        /// </summary>
        private void UploadSettings()
        {
            if (_userSettingsDirty && ConnectionType == ConnectionType.Online)
            {
                System.Diagnostics.Trace.WriteLine("[UserSession] Synchronise session with server");

                var userSettings = new UserSettings
                {
                    AddressBook = AddressBook,
                    UploadServers = UploadServers
                };
                try
                {
                    _userSettingsDirty = false;
                    // The settings version the server returns is stored in Version, which the next
                    // Synchronise sends.
                    Version.SettingsVersion = ConnectionFactory.GetConnection().SaveUserSettings(userSettings.Serialize());
                }
                catch (WebException)
                {
                    _userSettingsDirty = true;
                    System.Diagnostics.Trace.WriteLine("UserSession::SyncWithServer] Failed to connect to remote server");
                    ConnectionType = ConnectionType.Offline;
                }
            }
        }

        /// <summary>
        /// Registers media with the server using the content key already held in Keys under the
        /// identifier from MediaInfoToKeyIdentifier, wrapped for DPAPI protection, then records the
        /// returned info in the Sent cache. If no key is cached, it throws
        /// InvalidOperationException before any server call.
        /// </summary>
        private void UploadMediaInfo(MediaInfo mediaInfo)
        {
            System.Diagnostics.Trace.WriteLine("[UserSession] uploading media info contentSize=" + (mediaInfo.Contents.FileInfo != null ? mediaInfo.Contents.FileInfo.Length : 0));
            var keyId = MediaInfoToKeyIdentifier(mediaInfo);
            
            // Truncate data to conform to MC spec
            if (!String.IsNullOrEmpty(mediaInfo.Properties.Description) && mediaInfo.Properties.Description.Length > 200)
            {
                mediaInfo.Properties.Description = mediaInfo.Properties.Description.Substring(0, 200);
            }

            var ck = Keys.GetKey(keyId);
            if (ck == null)
                throw new InvalidOperationException("Failed to get key from the cache");

            var result = ConnectionFactory.GetConnection().Register(mediaInfo.DEMType, mediaInfo.Id, mediaInfo.Properties, new SecretSerializerProtected(ck.Key, SecretProtection.DPAPI), mediaInfo.Contents);
            // The server's result gets the caller's contents object before it is added to the Sent
            // cache.
            result.Contents = mediaInfo.Contents;
            UsersCache.Sent.Add(result);
        }

        /// <summary>
        /// DEMType.FFX maps to a Package key and every other type to an Instance key; both use the
        /// media's MediaGuid, so the key type is what separates the two kinds for the same guid.
        /// </summary>
        public static KeyIdentifier MediaInfoToKeyIdentifier(MediaInfo mi)
        {
            var keyType = mi.DEMType != DEMType.FFX ? KeyType.Instance : KeyType.Package;
            return new KeyIdentifier(keyType, mi.Id.MediaGuid);
        }

        #region Connection management
        
        /// <summary>
        /// A successful ping sets Online and a WebException sets Offline; any other exception
        /// propagates and leaves the state as it was.
        /// </summary>
        public void CheckConnectionState()
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("[UserSession] Check connection state");
                ConnectionFactory.GetConnection().Ping();
                ConnectionType = ConnectionType.Online;
            }
            catch (WebException)
            {
                ConnectionType = ConnectionType.Offline;
            }
        }

        [XmlIgnore]
        public ConnectionType ConnectionType
        {
            get { return _connectionType; }
            // Raises ConnectionTypeChanged only on a real change, and on whichever thread made it,
            // which can be the timer's thread pool thread.
            private set
            {
                if (_connectionType != value)
                {
                    System.Diagnostics.Trace.WriteLine("[UserSession] Changing ConnectionType to " + value);
                    _connectionType = value;
                    OnConnectionTypeChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Get the User's media cache
        /// </summary>
        public UsersCache UsersCache
        {
            // Not stored here: each read asks the factory, so it reflects whatever cache the
            // factory currently returns.
            get { return ConnectionFactory.GetCache(); }
        }

        public IServiceConnection ServiceConnection
        {
            get { return ConnectionFactory.GetConnection(); }
        }
        #endregion

        #region Settings
        /// <summary>
        /// Collection of Policies the user has cached
        /// </summary>
        public PolicySet Policies { get; set; }

        /// <summary>
        /// Last downloaded billing information 
        /// </summary>
        public BillingInfo BillingInfo { get; set; }

        /// <summary>
        /// User account information
        /// </summary>
        public UserAccountInfo UserAccountInformation { get; set; }

        public SynchronisationVersion Version { get; set; }

        /// <summary>
        /// Decrypts on every read; before the first sync supplies entropy, _encryptedEntropy may
        /// still be null.
        /// </summary>
        public Secret UserEntropy => ConnectionFactory.DecryptUserEntropy(_encryptedEntropy);

        public Byte[] EncryptedEntropy
        {
            get => _encryptedEntropy;
            set => _encryptedEntropy = value;
        }

        public int PendingRequestCount
        {
            get { return _pendingRequestCount; }
            // PendingRequestCountChanged fires only when the new value differs from the stored
            // one.
            set 
            { 
                if (_pendingRequestCount != value)
                {
                    _pendingRequestCount = value;
                    OnPendingRequestCountChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Loaded from the user cache on first read and reused afterwards.
        /// </summary>
        public KeyManager Keys => _keys ?? (_keys = UsersCache.GetItem<KeyManager>());

        public PolicyNoteCache PolicyNoteCache
        {
            get
            {
                // On first load the note cache's folder is set to "pncache" under the user cache
                // folder, before any note is read or written.
                if (_policyCache == null)
                {
                    _policyCache = UsersCache.GetItem<PolicyNoteCache>();
                    _policyCache.CacheFolder = Path.Combine(UsersCache.CacheFolder, "pncache");
                }
                return _policyCache;
            }
        }

        public UploadServerManager UploadServers
        {
            get
            {
                // OnSettingsChanged is attached once, on first load; Synchronise later clears and
                // refills this same instance, and those change events arrive while _syncInProgress
                // is true.
                if (_serverCache == null)
                {
                    _serverCache = UsersCache.GetItem<UploadServerManager>();
                    _serverCache.Changed += OnSettingsChanged;
                }
                return _serverCache;
            }
        }

        [XmlIgnore]
        public IConnectionFactory ConnectionFactory
        {
            get
            {
                // Every member that goes through the factory fails with this exception until a
                // factory is assigned.
                if (_factory == null)
                    throw new NullReferenceException("ConnectionFactory not set");
                return _factory;
            }
            set { _factory = value; }
        }

        [XmlIgnore]
        public AddressBook AddressBook
        {
            get
            {
                if (_addressbook == null)
                {
                    // Subscribed once on first load, like UploadServers, so edits by the caller
                    // mark settings for upload.
                    _addressbook = UsersCache.GetItem<AddressBook>();
                    _addressbook.Changed += OnSettingsChanged;
                }
                return _addressbook;
            }
        }
        #endregion

#region Event publishers

        /// <summary>
        /// Edits made while Synchronise runs come from the server and must not be sent back.
        /// Outside a sync, any change marks the settings for upload; a sync leaves a mark already
        /// made in place.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            if (!_syncInProgress)
                _userSettingsDirty = true;
        }

        private void OnSyncTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            //Try and aquire the spin lock
            int acquired = Interlocked.CompareExchange(ref _syncTimerSpinLock, 1, 0);
            if (acquired == 0)
            {
                try
                {
                    if (ConnectionType == ConnectionType.Online)
                    {
                        UploadSettings();
                    }
                }
                finally
                {
                    //Release the lock
                    _syncTimerSpinLock = 0;
                }
            }
        }

        /// <summary>
        /// Replaces the stored entropy and raises EntropyChanged with the old and new arrays; the
        /// old array is null when no entropy was held before.
        /// </summary>
        private void SetEntropy(byte[] EE)
        {
            if (EE == null)
                throw new ArgumentNullException("EE");
            byte[] oldEntropy = _encryptedEntropy;
            _encryptedEntropy = EE;
            OnEntropyChanged(new EntropyChangedEventArgs(oldEntropy, EE));
        }

        private static bool EntropyMatch(byte[] b1, byte[] b2)
        {
            if (b1 == null && b2 == null)
                return true;

            if (b1 == null && b2 != null)
                return false;

            if (b1 != null && b2 == null)
                return false;

            if (b1.Length != b2.Length)
                return false;

            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i])
                    return false;
            }

            return true;
        }

        private void OnEntropyChanged(EntropyChangedEventArgs args)
        {
            // Handlers run synchronously on the calling thread; for entropy that is the thread
            // running Synchronise, while _syncInProgress is still true.
            if (EntropyChanged != null)
            {
                EntropyChanged(this, args);
            }
        }

        private void OnPendingRequestCountChanged(EventArgs args)
        {
            if (PendingRequestCountChanged != null)
            {
                PendingRequestCountChanged(this, args);
            }
        }

        private void OnConnectionTypeChanged(EventArgs args)
        {
            if (ConnectionTypeChanged != null)
            {
                ConnectionTypeChanged(this, args);
            }
        }

        /// <summary>
        /// Counts media whose HasPendingAccessRequests field equals 1 with a count-only server
        /// search. It returns 0 when the session is not Online, when the result carries no total,
        /// or when the search fails with a caught exception.
        /// </summary>
        private Int32 GetPendingRequestCount()
        {
            if (ConnectionType == ConnectionType.Online)
            {
                try
                {
                    Expression expression = new Expression( new IntMatchClause("HasPendingAccessRequests", 1));

                    Query q = new Query(expression);

                    var results = ConnectionFactory.GetConnection().Search(q, MediaInfoComponents.RequestSummary, MediaSearchFlags.CountOnly);

                    if (results != null && results.TotalRecords != null)
                    {
                        return results.TotalRecords.Value;
                    }
                }
                catch (Exception e)
                {
                    // Only these three exceptions are rethrown; every other failure is traced and
                    // turns into a count of 0.
                    if (e is ThreadAbortException || e is StackOverflowException || e is OutOfMemoryException)
                    {
                        throw;
                    }
                    System.Diagnostics.Trace.WriteLine("[UserSetting::GetPendingRequestCount] failed.");
                    System.Diagnostics.Trace.WriteLine(e.ToString());
                }
            }
            return 0;
        }

        #endregion

        private void CacheSearchResults(MediaInfo[] items, MediaInfoComponents components)
        {
            // The cache update runs on the thread pool so the search returns without waiting;
            // items is the same Data array the caller receives.
            ThreadPool.QueueUserWorkItem(o => UsersCache.Sent.BulkUpdate(items, components));
        }

        [XmlIgnore]
        public TransferCache TransferCache
        {
            get
            {
                if (_transferCache == null)
                {
                    // Loaded from the user cache on first read; TransferCredentials below follows
                    // the same pattern.
                    _transferCache = UsersCache.GetItem<TransferCache>();
                }

                return _transferCache;
            }
        }

        public TransferCredentials TransferCredentials => _credentials ?? (_credentials = UsersCache.GetItem<TransferCredentials>());

        #region IDisposable

        public void Dispose()
        {
            // System.Timers.Timer can still deliver a tick that was already queued or running when
            // Dispose returns.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Makes repeated calls harmless; the disposing argument does not change what is
            // released.
            if (_disposed)
                return;
            _syncTimer.Dispose();
            _disposed = true;
        }

        #endregion

        #region methods deferred to connection factory
        public UploadLocation ConfirmUploadLocation(DEMType demType, MediaId mid, MediaProperties mediaProperties, MediaContents contents)
        {
            return ConnectionFactory.GetConnection().ConfirmUploadLocation(demType, mid, mediaProperties, contents);
        }

        /// <summary>
        /// Needs the package key already cached in Keys, as UploadMediaInfo requires.
        /// </summary>
        public void RegisterPackage(MediaInfo mediaInfo)
        {
            UploadMediaInfo(mediaInfo);
        }

        /// <summary>
        /// Update a package in the DMC's cache
        /// </summary>
        /// <param name="mid"></param>
        /// <param name="mp"></param>
        /// <param name="requestsToDelete"></param>
        /// <returns>The updated package info resource</returns>
        /// <exception cref="System.InvalidOperationException">If the instance is running in offline mode</exception>
        public MediaInfo UpdateProperties(MediaId mid, MediaProperties mp, Guid[] requestsToDelete)
        {
            // A pending task for the same media guid takes precedence: its properties are updated
            // locally and its MediaInfo returned with no server call, whatever the connection
            // state.
            var packageTask = UsersCache.Tasks.Find(o => o.MediaInfo.Id.MediaGuid.Equals(mid.MediaGuid));
            if (packageTask != null)
            {
                packageTask.UpdateMediaProperties(mp);
                return packageTask.MediaInfo;
            }
            if (ConnectionType == ConnectionType.Online)
            {
                //Truncate data to conform to MC spec
                if (!string.IsNullOrEmpty(mp.Description))
                {
                    // For example, a 300-character description becomes its first 200 characters;
                    // mp is changed in place before being sent.
                    mp.Description = mp.Description.Substring(0, mp.Description.Length > 200 ? 200 : mp.Description.Length);
                }

                MediaInfo result = ConnectionFactory.GetConnection().UpdateProperties(mid, mp, requestsToDelete);
                UsersCache.Sent.Update(result);
                // Any non-null array, even an empty one, triggers a fresh pending request count
                // from the server.
                if (requestsToDelete != null)
                    UpdatePendingRequestCount();
                return result;
            }

            throw new InvalidOperationException("Unable to update properties while offline");
        }

        /// <summary>
        /// Update the status of a media instance. Use this method to disable a media item
        /// or renable a disabled item
        /// </summary>
        /// <param name="mid">The package that needs to be update</param>
        /// <param name="status">The new status of the package</param>
        /// <returns>An updated instance of MediaInfo for the website</returns>
        /// <exception cref="System.InvalidOperationException">If the instance is running in offline mode</exception>
        public MediaInfo SetMediaStatus(MediaId mid, MediaStatus status)
        {
            if (ConnectionType == ConnectionType.Online)
            {
                return ConnectionFactory.GetConnection().SetMediaStatus(mid, status);
            }
            throw new InvalidOperationException("Unable to update properties while offline");
        }

        /// <summary>
        /// Searches the cloud or persisted cache for packages matching the supplied filter
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="contentsFlags"></param>
        /// <returns>List of media info instances meeting the filter criteria</returns>
        public MediaSearchResult SearchPackages(Query filter, MediaInfoComponents contentsFlags)
        {
            return SearchPackages(filter, contentsFlags, MediaSearchFlags.MatchAll);
        }

        /// <summary>
        /// Online, the server result is returned as is and its Data array is cached in the
        /// background. Offline, the Sent cache is searched with the filter; of the flags, only
        /// CountOnly is honoured, so 12 local matches with CountOnly give TotalRecords 12 and no
        /// Data.
        /// </summary>
        public MediaSearchResult SearchPackages(Query filter, MediaInfoComponents contentsFlags, MediaSearchFlags flags)
        {
            // Search Cloud
            if (ConnectionType == ConnectionType.Online)
            {
                var result = ConnectionFactory.GetConnection().Search(filter, contentsFlags, flags);
                if (result != null && result.Data != null)
                {
                    CacheSearchResults(result.Data, contentsFlags);
                }

                return result;
            }

            // Search Local
            var msr = new MediaSearchResult();
            var results = UsersCache.Sent.SearchMedia(filter, contentsFlags);
            msr.TotalRecords = results.Length;
            if ((flags & MediaSearchFlags.CountOnly) != MediaSearchFlags.CountOnly)
            {
                msr.Data = results;
            }
            return msr;
        }

        public MediaSearchHistoryResult SearchMediaHistory(MediaId id, Query filter, MediaSearchFlags flags)
        {
            // Offline returns null instead of throwing; any other state goes to the server.
            if (ConnectionType == ConnectionType.Offline)
            {
                return null;
            }

            return ConnectionFactory.GetConnection().SearchMediaHistory(id, filter, flags);
        }

        public MediaInfo FindMedia(MediaId id, MediaInfoComponents components)
        {
            if (ConnectionType == ConnectionType.Online)
            {
                // The fresh server copy replaces the Sent cache's entry, so a later offline
                // FindMedia returns it.
                var result = ConnectionFactory.GetConnection().FindMedia(id, components);
                UsersCache.Sent.Update(result);
                return result;
            }

            return UsersCache.Sent.GetMedia(id, components);
        }

        public Guid SendAccessRequest(MediaId mid, string message, bool notifyOnDecision)
        {
            // Only the Offline state is refused; any other state goes to the server.
            if (ConnectionType == ConnectionType.Offline)
            {
                throw new InvalidOperationException("Offline mode not supported yet!");
            }
            return ConnectionFactory.GetConnection().SendAccessRequest(mid, message, notifyOnDecision);
        }

        public string GetWebReplyUrl(string medialabel, MediaAccessInfo info, byte[] originalMessageBody)
        {
            // Returns null unless Online; the overload without arguments below calls the server
            // whatever the connection state.
            return (ConnectionType != ConnectionType.Online) ? null : ConnectionFactory.GetConnection().GetWebReplyUrl(medialabel, info, originalMessageBody);
        }

        public string GetWebReplyUrl()
        {
            return ConnectionFactory.GetConnection().GetWebReplyUrl();
        }

        public MediaAccessInfo AccessPackage(KeyType type, MediaAccessRequest request)
        {
            // Skips the temporary key cache and always goes to the server first.
            return AccessPackage(type, request, false);
        }

        public MediaAccessInfo AccessPackage(KeyType type, MediaAccessRequest request, bool checkTempCache)
        {
            System.Diagnostics.Trace.WriteLine("[UserSesssion::AccessPackage] " + request.MediaId);

            MediaAccessInfo result;
            var keyId = new KeyIdentifier(type, request.MediaId.MediaGuid);

            // Both Online and Offline attempt the server call, so an Offline session can reach the
            // server and get a key; any other ConnectionType value throws.
            if (ConnectionType == ConnectionType.Online || ConnectionType == ConnectionType.Offline)
            {
                try
                {
                    // A temporary-cache hit returns before any server call and is reported as
                    // Enabled with the restrictions cached alongside the key.
                    if (checkTempCache)
                    {
                        System.Diagnostics.Trace.WriteLine("[UserSesssion::AccessPackage] Checking temporary key cache");
                        var tempCachedKey = _tempKeyCache.GetKey(keyId);
                        if (tempCachedKey != null)
                        {
                            System.Diagnostics.Trace.WriteLine("[UserSesssion::AccessPackage] returning key from temporary key cache");
                            return new MediaAccessInfo
                            {
                                Key = tempCachedKey.Key,
                                Status = MediaStatus.Enabled,
                                RestrictionList = tempCachedKey.RestrictionList
                            };
                        }
                    }

                    System.Diagnostics.Trace.WriteLine("[UserSession::AccessPackage] Accessing package online");

                    // Without accepted policy ids only the media id is sent; otherwise the whole
                    // request goes through AccessMediaEx.
                    result = (request.AcceptedPolicyIds == null) ? ConnectionFactory.GetConnection().AccessMedia(request.MediaId) : ConnectionFactory.GetConnection().AccessMediaEx(request);
                    // A restriction list that fails validation throws before the key is cached
                    // anywhere.
                    if (result.RestrictionList != null && !PackageRestrictionValidator.Validate(result.RestrictionList))
                    {
                        throw new AccessPackageException("Unknown Package Restriction", AccessPackageReason.NotSupported);
                    }

                    // Cache temporary key
                    _tempKeyCache.CacheKey(keyId, result.Key, result.RestrictionList);

                    // Cache permanent key
                    if (result.CacheUntilUtc != null)
                    {
                        // A server-sent expiry stores the key persistently with that limit;
                        // without one, any persisted copy is removed, so a later offline fallback
                        // has nothing for this media.
                        Keys.CacheKey(keyId, result.Key, new KeyRestrictions(result.CacheUntilUtc.Value), result.RestrictionList);
                    }
                    else
                    {
                        Keys.RemoveKey(keyId);
                    }
                }
                catch (WebException)
                {
                    System.Diagnostics.Trace.WriteLine("[UserSession::AccessPackage] Failed to connect to server");
                    // Fall back to persisted cache if we have a copy
                    var ck = Keys.GetKey(keyId);
                    if (ck != null)
                    {
                        return new MediaAccessInfo
                        {
                            Key = ck.Key,
                            Status = MediaStatus.Enabled,
                            RestrictionList = ck.RestrictionList
                        };
                    }
                    // Otherwise: rethrow
                    throw;
                }
                catch (ConnectionPointException cpe)
                {
                    //If there is a cache check for "UnknownMedia" excpetion and if we have a copy use it.
                    if (cpe.CPFaultCode == CPFaultCode.InvalidParameter && cpe.CPFaultSubCode == CPFaultSubCode.UnknownMedia)
                    {
                        // An UnknownMedia fault still returns a persisted key if one exists.
                        var ck = Keys.GetKey(keyId);
                        if (ck != null)
                        {
                            return new MediaAccessInfo
                            {
                                Key = ck.Key,
                                Status = MediaStatus.Enabled,
                                RestrictionList = ck.RestrictionList
                            };
                        }
                    }
                    // check to see if the package has been changed to disabled and remove it from the cache if it has been
                    if (cpe.CPFaultCode == CPFaultCode.AccessDenied && cpe.CPFaultSubCode == CPFaultSubCode.InappropriateMediaState)
                    {
                        // A disabled-state fault drops the persisted key before rethrowing; the
                        // temporary cache entry is left as it was.
                        Keys.RemoveKey(keyId);
                    }
                    throw;
                }
            }
            else
            {
                throw new InvalidOperationException("ConnectionType not supported");
            }
            return result;
        }

        /// <summary>
        /// Notes found in the cache come first, in the order their ids were given; the rest are
        /// fetched in one server call, added to the cache, and appended in the order the server
        /// returns them. The server is called whatever the connection state, and only when
        /// something is missing.
        /// </summary>
        public PolicyNote[] GetPolicyNotes(MediaId mid, string[] policyNotesIds)
        {
            var policyNotes = new List<PolicyNote>();
            var policyNotesToFetch = new List<string>();
            foreach (var pnId in policyNotesIds)
            {
                PolicyNote cachedPolicyNote;
                if (PolicyNoteCache.TryAndLoad(pnId, out cachedPolicyNote))
                {
                    policyNotes.Add(cachedPolicyNote);
                }
                else
                {
                    policyNotesToFetch.Add(pnId);
                }
            }
            if (policyNotesToFetch.Count > 0)
            {
                var notes = ConnectionFactory.GetConnection().GetPolicyNotes(mid, policyNotesToFetch.ToArray());
                PolicyNoteCache.AddRange(notes);
                policyNotes.AddRange(notes);
            }
            return policyNotes.ToArray();
        }

        public string Ping()
        {
            // Unlike CheckConnectionState, this leaves ConnectionType unchanged and lets every
            // exception propagate.
            return ConnectionFactory.GetConnection().Ping();
        }

        /// <summary>
        /// Retrieve information on an envelope previously uploaded or registered.
        /// Returns information on an incomplete upload if that is requested.
        /// </summary>
        /// <param name="envelopeData"></param>
        /// <param name="packageKey"></param>
        /// <returns>Envelope Info</returns>
        public EnvelopeInfo Gateway_GetEnvelopeInfo(byte[] envelopeData, byte[] packageKey)
        {
            return ConnectionFactory.GetConnection().Gateway_GetEnvelopeInfo(envelopeData, packageKey);
        }

        /// <summary>
        /// Retrieve the maximum size an envelope can be
        /// </summary>
        /// <returns>Maximum envelops size in bytes</returns>
        public long Gateway_GetMaxUploadSize()
        {
            return ConnectionFactory.GetConnection().Gateway_GetMaxUploadSize();
        }

        /// <summary>
        /// Upload an Envelope to the CP Envelope Gateway
        /// </summary>
        ///<param name="envelope"></param>
        /// <param name="offset"></param>
        /// <param name="final"></param>
        public void Gateway_UploadEnvelope(byte[] envelope, long offset, bool final)
        {
            // offset and final are passed through unchanged to the server connection.
            ConnectionFactory.GetConnection().Gateway_UploadEnvelope(envelope, offset, final);
        }
        #endregion

        public void UpdatePendingRequestCount()
        {
            // The setter raises PendingRequestCountChanged only when the count differs from the
            // stored value.
            PendingRequestCount = GetPendingRequestCount();
        }

        public bool HasRole(string role)
        {
            // Uses string.Equals, an exact case-sensitive match; returns false when Roles is null.
            // UserAccountInformation must already be set, by Synchronise or by assignment.
            return UserAccountInformation.Roles != null ? Array.Find(UserAccountInformation.Roles, x => x.Equals(role)) != null:false;
        }
    }
}
