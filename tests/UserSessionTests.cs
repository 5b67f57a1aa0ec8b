/*
 * Drives UserSession against InMemoryServiceConnection through the SessionTestBase helpers, which
 * give each test its own cache folder, server and session. Many tests go online with Synchronise,
 * Register a package whose key sits in Session.Keys, and act on it. They then call GoOffline and
 * assert that the session reads the sent cache or kept keys, returns null, or throws
 * InvalidOperationException. Reopen starts a second session over the same folder and server to
 * test what lasts across a restart. WaitFor polls for settings uploads and cache updates that
 * finish after the call returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Common;
using Xunit;

namespace Obrabex.Sdx.EsiLibrary.Tests
{
    public class UserSessionTests : SessionTestBase
    {
        /// <summary>
        /// The sent cache matches an entry with two pending requests against this clause, so the
        /// query asks for any pending request, not exactly one.
        /// </summary>
        private static readonly Query Pending = new Query(new Expression(new IntMatchClause("HasPendingAccessRequests", 1)));

        /// <summary>
        /// Holds one contact and one upload server. Synchronise appends the contact after the local
        /// ones but replaces the upload server list outright.
        /// </summary>
        private const string ServerSettings = "<userSettings><AddressBook><Contact>server@example.org</Contact></AddressBook>"
            + "<ServerCache><Server>https://upload.example.org</Server></ServerCache></userSettings>";

        [Fact]
        public void Synchronise_BringsUserDataOnceAndGoesOfflineWhenUnreachable()
        {
            // TestFactory.DecryptUserEntropy reverses the bytes, so UserEntropy ends up as 1, 2,
            // 3.
            Server.EncryptedEntropy = new byte[] { 3, 2, 1 };
            Server.AccountInformation = new UserAccountInfo { Roles = new[] { "Sender" } };
            Server.Policies = new[] { new Policy { Id = "p1", IsActive = true } };
            Server.UserSettings = Encoding.UTF8.GetBytes(ServerSettings);
            Session.AddressBook.Add("local@example.org");
            Session.UploadServers.AddRange(new[] { "https://old.example.org" });
            // Stays null unless EntropyChanged fires, and the later read of OldEntropy would then
            // throw, so that assert also proves the event was raised.
            EntropyChangedEventArgs entropy = null;
            var connectionChanges = 0;
            Session.EntropyChanged += (sender, e) => entropy = e;
            Session.ConnectionTypeChanged += (sender, e) => connectionChanges++;

            // Returns true because the server has new data. The repeat call below finds nothing
            // new and returns false.
            Assert.True(Session.Synchronise());

            Assert.Null(entropy.OldEntropy);
            Assert.Equal(new byte[] { 1, 2, 3 }, Session.UserEntropy.GetBytes());
            Assert.True(Session.HasRole("Sender"));
            Assert.False(Session.HasRole("Admin"));
            Assert.Equal(new[] { "p1" }, Session.Policies.GetActiveIds());
            Assert.Equal(new[] { "local@example.org", "server@example.org" }, Session.AddressBook);
            Assert.Equal(new[] { "https://upload.example.org" }, Session.UploadServers.Items);
            Assert.Equal(ConnectionType.Online, Session.ConnectionType);
            Assert.Equal(1, connectionChanges);

            Assert.False(Session.Synchronise());

            // An unreachable server makes Synchronise rethrow the WebException, yet the session
            // still switches to Offline.
            Server.Unreachable = true;
            Assert.Throws<WebException>(() => Session.Synchronise());
            Assert.Equal(ConnectionType.Offline, Session.ConnectionType);
        }

        [Fact]
        public void SettingsUpload_SendsLocalChangesButNotWhatSynchroniseWrote()
        {
            var serverSettings = Encoding.UTF8.GetBytes(ServerSettings);
            Server.UserSettings = serverSettings;
            Session.Synchronise();
            // The absence of an upload can't be polled for, so the test waits a fixed time. The
            // same array instance must still be on the server, which shows that settings written
            // by Synchronise trigger no upload.
            System.Threading.Thread.Sleep(2500);
            Assert.Same(serverSettings, Server.UserSettings);

            // A local change does trigger an upload, and the uploaded settings carry both the new
            // contact and the upload server merged in by the sync.
            Session.AddressBook.Add("new@example.org");

            WaitFor(() => Server.UserSettings != serverSettings);
            var uploaded = Encoding.UTF8.GetString(Server.UserSettings);
            Assert.Contains("new@example.org", uploaded);
            Assert.Contains("https://upload.example.org", uploaded);
        }

        [Fact]
        public void SettingsUpload_SendsAChangeMadeAfterAFailedSyncThatTheNextSyncFindsWaiting()
        {
            var serverSettings = Encoding.UTF8.GetBytes(ServerSettings);
            Server.UserSettings = serverSettings;
            Server.Unreachable = true;
            Assert.Throws<WebException>(() => Session.Synchronise());
            // Made after a failed sync. The successful Synchronise below must leave this change
            // waiting for upload rather than count it as its own write.
            Session.AddressBook.Add("offline@example.org");
            Server.Unreachable = false;

            Session.Synchronise();

            WaitFor(() => Server.UserSettings != serverSettings);
            Assert.Contains("offline@example.org", Encoding.UTF8.GetString(Server.UserSettings));
        }

        [Fact]
        public void SettingsUpload_GoesOnAfterAnUploadMadeBeforeTheFirstSync()
        {
            // Only the connection is checked, with no Synchronise, yet a local change is still
            // uploaded.
            Session.CheckConnectionState();
            Session.AddressBook.Add("first@example.org");
            WaitFor(() => Server.UserSettings != null);

            // The first upload must not stop later ones: after a sync, a second change is expected
            // on the server too.
            Session.Synchronise();
            Session.AddressBook.Add("second@example.org");

            WaitFor(() => Encoding.UTF8.GetString(Server.UserSettings).Contains("second@example.org"));
        }

        [Fact]
        public void CheckConnectionState_FollowsPing()
        {
            // CheckConnectionState alone, without Synchronise, is enough to reach Online.
            Session.CheckConnectionState();
            Assert.Equal(ConnectionType.Online, Session.ConnectionType);
            Assert.False(String.IsNullOrEmpty(Session.Ping()));

            GoOffline();
            Assert.Equal(ConnectionType.Offline, Session.ConnectionType);
        }

        [Fact]
        public void RegisterPackage_SendsTheCachedKeyAndKeepsTheRecord()
        {
            // The 250-character description reaches the server cut to 200 characters.
            var info = Register(new byte[] { 7, 7 }, new string('d', 250));

            Assert.Equal(200, Server.FindMedia(info.Id, MediaInfoComponents.All).Properties.Description.Length);
            // The server hands back the very key Register cached in Session.Keys, so registration
            // sends that key.
            Assert.Equal(new byte[] { 7, 7 }, Server.AccessMedia(info.Id).Key.GetBytes());
            Assert.Equal("label.txt", Factory.GetCache().Sent.GetMedia(info.Id, MediaInfoComponents.All).Contents.MediaLabel);

            // No key is cached for this package, so registration is refused. The server's total,
            // counted with an empty query and CountOnly, stays at the one earlier package.
            var keyless = new MediaInfo { Id = new MediaId { MediaGuid = Guid.NewGuid() }, Properties = new MediaProperties(), Contents = new MediaContents() };
            Assert.Throws<InvalidOperationException>(() => Session.RegisterPackage(keyless));
            Assert.Equal(1, Server.Search(new Query(new Expression()), MediaInfoComponents.None, MediaSearchFlags.CountOnly).TotalRecords);
        }

        [Fact]
        public void UpdateProperties_ChangesATaskLocallyAndAPackageOnline()
        {
            // Exists only in the local cache's Tasks list and is never registered on the server;
            // this is the record that can still be edited offline.
            var task = new PackageTask(new MediaInfo { Id = new MediaId { MediaGuid = Guid.NewGuid() }, Properties = new MediaProperties() });
            Factory.GetCache().Tasks.Add(task);
            Session.Synchronise();
            var info = Register(new byte[] { 1 });
            var requestId = Session.SendAccessRequest(info.Id, "please", false);
            Session.UpdatePendingRequestCount();
            Assert.Equal(1, Session.PendingRequestCount);

            // Passing the request id in requestsToDelete brings the pending count back to 0
            // without another UpdatePendingRequestCount call. The new description shows in the
            // return value, on the server and in the sent cache.
            var updated = Session.UpdateProperties(info.Id, new MediaProperties { Description = "changed" }, new[] { requestId });

            Assert.Equal("changed", updated.Properties.Description);
            Assert.Equal("changed", Server.FindMedia(info.Id, MediaInfoComponents.All).Properties.Description);
            Assert.Equal(0, Session.PendingRequestCount);
            Assert.Equal("changed", Factory.GetCache().Sent.GetMedia(info.Id, MediaInfoComponents.All).Properties.Description);

            GoOffline();
            // Offline, the local task is changed and returned, while the registered package is
            // refused with InvalidOperationException.
            Assert.Equal("local", Session.UpdateProperties(task.MediaInfo.Id, new MediaProperties { Description = "local" }, null).Properties.Description);
            Assert.Throws<InvalidOperationException>(() => Session.UpdateProperties(info.Id, new MediaProperties(), null));
        }

        [Fact]
        public void SetMediaStatus_OnlineOnly()
        {
            Session.Synchronise();
            var info = Register(new byte[] { 1 });

            Assert.Equal(MediaStatus.Disabled, Session.SetMediaStatus(info.Id, MediaStatus.Disabled).Status);
            Assert.Equal(MediaStatus.Disabled, Server.FindMedia(info.Id, MediaInfoComponents.None).Status);

            // Status changes need the server; offline the call throws InvalidOperationException.
            GoOffline();
            Assert.Throws<InvalidOperationException>(() => Session.SetMediaStatus(info.Id, MediaStatus.Enabled));
        }

        [Fact]
        public void SearchPackages_OnlineFillsTheSentCacheThatOfflineSearches()
        {
            Session.Synchronise();
            Register(new byte[] { 1 });
            // Only this second package gets an access request, so the Pending query must return it
            // alone.
            var requested = Register(new byte[] { 2 });
            Session.SendAccessRequest(requested.Id, "please", false);

            // Only RequestSummary is requested, yet the sent cache keeps the label from
            // registration. The result is therefore merged into the cached record rather than
            // replacing it.
            var online = Session.SearchPackages(Pending, MediaInfoComponents.RequestSummary);

            Assert.Equal(requested.Id.MediaGuid, Assert.Single(online.Data).Id.MediaGuid);
            var sent = Factory.GetCache().Sent;
            // The sent cache may take the new pending count only after the call returns, hence
            // WaitFor.
            WaitFor(() => sent.GetMedia(requested.Id, MediaInfoComponents.All).PendingAccessRequests == 1);
            Assert.Equal("label.txt", sent.GetMedia(requested.Id, MediaInfoComponents.All).Contents.MediaLabel);

            GoOffline();
            Assert.Equal(requested.Id.MediaGuid, Assert.Single(Session.SearchPackages(Pending, MediaInfoComponents.All).Data).Id.MediaGuid);
            // Offline, CountOnly is answered from the sent cache with the total and no Data array.
            var count = Session.SearchPackages(Pending, MediaInfoComponents.All, MediaSearchFlags.CountOnly);
            Assert.Equal(1, count.TotalRecords);
            Assert.Null(count.Data);
        }

        [Fact]
        public void SearchMediaHistory_OnlineOnly()
        {
            Session.Synchronise();
            var info = Register(new byte[] { 1 });
            // One access and one access request give the two history entries counted below.
            Session.AccessPackage(KeyType.Package, new MediaAccessRequest { MediaId = info.Id });
            Session.SendAccessRequest(info.Id, "please", false);

            Assert.Equal(2, Session.SearchMediaHistory(info.Id, new Query(new Expression()), MediaSearchFlags.MatchAll).Data.Length);

            GoOffline();
            // Offline, history comes back as null rather than as an exception.
            Assert.Null(Session.SearchMediaHistory(info.Id, new Query(new Expression()), MediaSearchFlags.MatchAll));
        }

        [Fact]
        public void FindMedia_OnlineRefreshesTheSentCacheThatOfflineReads()
        {
            Session.Synchronise();
            var info = Register(new byte[] { 1 });
            // The change is made directly on the server, past the session, so only an online
            // FindMedia sees it. That read also refreshes the sent cache, which the offline read
            // below returns.
            Server.UpdateProperties(info.Id, new MediaProperties { Description = "changed on the server" }, null);

            Assert.Equal("changed on the server", Session.FindMedia(info.Id, MediaInfoComponents.All).Properties.Description);

            GoOffline();
            Assert.Equal("changed on the server", Session.FindMedia(info.Id, MediaInfoComponents.All).Properties.Description);
        }

        [Fact]
        public void SendAccessRequest_RaisesTheNewPendingCountAndIsRefusedOffline()
        {
            Session.Synchronise();
            var info = Register(new byte[] { 1 });
            var raised = 0;
            // Attached after Register, so the single raise counted comes from the request sent
            // below together with the refresh by UpdatePendingRequestCount.
            Session.PendingRequestCountChanged += (sender, e) => raised++;

            Session.SendAccessRequest(info.Id, "please", true);
            Session.UpdatePendingRequestCount();

            Assert.Equal(1, Session.PendingRequestCount);
            Assert.Equal(1, raised);
            GoOffline();
            // Offline, sending a request is refused with InvalidOperationException rather than a
            // WebException.
            Assert.Throws<InvalidOperationException>(() => Session.SendAccessRequest(info.Id, "please", true));
        }

        [Fact]
        public void GetWebReplyUrl_BothFormsAndNullOffline()
        {
            Session.Synchronise();
            var info = new MediaAccessInfo { Status = MediaStatus.Enabled };

            Assert.Equal("http://localhost/cp/reply", Session.GetWebReplyUrl());
            // The label is URL-escaped, the status appears by name, and length is the size of the
            // message body, three bytes here.
            Assert.Equal("http://localhost/cp/reply?label=a%20b&status=Enabled&length=3", Session.GetWebReplyUrl("a b", info, new byte[3]));

            GoOffline();
            Assert.Null(Session.GetWebReplyUrl("a b", info, new byte[3]));
        }

        /// <summary>
        /// Register cached the key with no Restrictions. A cache time a day ahead makes the access
        /// keep it with restrictions set, while a null cache time makes the next access drop the
        /// kept key entirely.
        /// </summary>
        [Fact]
        public void AccessPackage_KeepsTheKeyOnlyWhileTheServerAllowsIt()
        {
            Session.Synchronise();
            var info = Register(new byte[] { 4, 2 });
            var keyId = UserSession.MediaInfoToKeyIdentifier(info);
            var request = new MediaAccessRequest { MediaId = info.Id };
            Server.CacheUntilUtc = DateTime.UtcNow.AddDays(1);

            Assert.Equal(new byte[] { 4, 2 }, Session.AccessPackage(KeyType.Package, request).Key.GetBytes());
            Assert.NotNull(Session.Keys.GetKey(keyId).Restrictions);

            Server.CacheUntilUtc = null;
            Session.AccessPackage(KeyType.Package, new MediaAccessRequest { MediaId = info.Id, AcceptedPolicyIds = new[] { "p1" } });
            Assert.Null(Session.Keys.GetKey(keyId));
        }

        [Fact]
        public void AccessPackage_FallsBackToTheKeptKeyAfterARestart()
        {
            Session.Synchronise();
            var info = Register(new byte[] { 4, 2 });
            Server.CacheUntilUtc = DateTime.UtcNow.AddDays(1);
            Session.AccessPackage(KeyType.Package, new MediaAccessRequest { MediaId = info.Id });
            // A key kept locally for a package the server never registered.
            var keptUnknown = new MediaInfo { Id = new MediaId { MediaGuid = Guid.NewGuid() }, DEMType = DEMType.FFX };
            Session.Keys.CacheKey(UserSession.MediaInfoToKeyIdentifier(keptUnknown), new Obrabex.Common.Crypto.Secret(new byte[] { 9 }), null, null);

            using (var restarted = Reopen())
            {
                restarted.Synchronise();
                // The server has no record of this package, yet the restarted session answers with
                // the key kept in the shared folder.
                Assert.Equal(new byte[] { 9 }, restarted.AccessPackage(KeyType.Package, new MediaAccessRequest { MediaId = keptUnknown.Id }).Key.GetBytes());
                Server.Unreachable = true;
                // The server is now unreachable. The package whose access allowed a day of caching
                // is answered from its kept key.
                Assert.Equal(new byte[] { 4, 2 }, restarted.AccessPackage(KeyType.Package, new MediaAccessRequest { MediaId = info.Id }).Key.GetBytes());
                // With no kept key to fall back on, the WebException from the unreachable server
                // reaches the caller.
                Assert.Throws<WebException>(() => restarted.AccessPackage(KeyType.Package, new MediaAccessRequest { MediaId = new MediaId { MediaGuid = Guid.NewGuid() } }));
            }
        }

        [Fact]
        public void AccessPackage_DisabledPackageLosesItsKeptKey()
        {
            Session.Synchronise();
            var info = Register(new byte[] { 1 });
            // Disabled on the server behind the session's back, so the next access gets the
            // server's fault, and the key Register kept is removed.
            Server.SetMediaStatus(info.Id, MediaStatus.Disabled);

            var fault = Assert.Throws<ConnectionPointException>(() => Session.AccessPackage(KeyType.Package, new MediaAccessRequest { MediaId = info.Id }));

            Assert.Equal(CPFaultSubCode.InappropriateMediaState, fault.CPFaultSubCode);
            Assert.Null(Session.Keys.GetKey(UserSession.MediaInfoToKeyIdentifier(info)));
        }

        [Fact]
        public void AccessPackage_RefusesARequiredUnknownRestrictionAndCachesNothing()
        {
            Session.Synchronise();
            var info = Register(new byte[] { 1 });
            var keyId = UserSession.MediaInfoToKeyIdentifier(info);
            var request = new MediaAccessRequest { MediaId = info.Id };
            Server.CacheUntilUtc = DateTime.UtcNow.AddDays(1);
            // A required restriction named Watermark, which the session refuses as NotSupported.
            Server.Restrictions[info.Id.MediaGuid] = new[] { new Restriction { Id = "Watermark" } };

            var refusal = Assert.Throws<AccessPackageException>(() => Session.AccessPackage(KeyType.Package, request));

            Assert.Equal(AccessPackageReason.NotSupported, refusal.Reason);
            // Refusal comes before any caching: the kept key still has the null Restrictions from
            // Register, and the temporary-cache read below also throws.
            Assert.Null(Session.Keys.GetKey(keyId).Restrictions);
            Assert.Throws<AccessPackageException>(() => Session.AccessPackage(KeyType.Package, request, true));
            // Marked optional, Watermark no longer blocks access, the required NOEXTRACT is
            // accepted, and both come back in RestrictionList.
            Server.Restrictions[info.Id.MediaGuid] = new[] { new Restriction { Id = "Watermark", IsOptional = true }, new Restriction { Id = "NOEXTRACT" } };
            Assert.Equal(2, Session.AccessPackage(KeyType.Package, request).RestrictionList.Length);
        }

        [Fact]
        public void AccessPackage_TemporaryCacheHitNeedsNoServerAndUnknownStateThrows()
        {
            var request = new MediaAccessRequest { MediaId = new MediaId { MediaGuid = Guid.NewGuid() } };
            // Before any Synchronise or connection check, the session doesn't know whether it is
            // online and throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Session.AccessPackage(KeyType.Package, request));

            Session.Synchronise();
            var info = Register(new byte[] { 6 });
            request.MediaId = info.Id;
            Session.AccessPackage(KeyType.Package, request);
            GoOffline();

            // The third argument lets the call answer from the copy left by the online access
            // above, without the server. Without it the call goes to the unreachable server and
            // the WebException surfaces.
            Assert.Equal(new byte[] { 6 }, Session.AccessPackage(KeyType.Package, request, true).Key.GetBytes());
            Assert.Throws<WebException>(() => Session.AccessPackage(KeyType.Package, request));
        }

        [Fact]
        public void GetPolicyNotes_CachesFetchedNotesForLaterSessions()
        {
            var mid = new MediaId { MediaGuid = Guid.NewGuid() };
            Server.PolicyNotes.Add(new PolicyNote { Id = "terms/1", Text = "Be kind" });

            // Fetched online once, the note is kept where a new session over the same folder can
            // read it with the server down.
            Assert.Equal("Be kind", Assert.Single(Session.GetPolicyNotes(mid, new[] { "terms/1" })).Text);

            Server.Unreachable = true;
            using (var restarted = Reopen())
            {
                Assert.Equal("Be kind", Assert.Single(restarted.GetPolicyNotes(mid, new[] { "terms/1" })).Text);
                // An id that isn't cached still needs the server, so asking for both notes fails
                // even though one is cached.
                Assert.Throws<WebException>(() => restarted.GetPolicyNotes(mid, new[] { "terms/1", "terms/2" }));
            }
        }

        [Fact]
        public void EnvelopeGateway_UploadsInChunksUpToTheMaximum()
        {
            // Six bytes are allowed, so the five-byte envelope fits. It is sent as three bytes at
            // offset 0 and two at offset 3, with final set on the last chunk.
            Server.MaxUploadSize = 6;
            var envelope = new byte[] { 1, 2, 3, 4, 5 };

            Assert.Equal(6, Session.Gateway_GetMaxUploadSize());
            Session.Gateway_UploadEnvelope(envelope.Take(3).ToArray(), 0, false);
            Assert.Equal(3, Session.Gateway_GetEnvelopeInfo(envelope, null).ReceivedBytes);
            Session.Gateway_UploadEnvelope(envelope.Skip(3).ToArray(), 3, true);
            Assert.True(Session.Gateway_GetEnvelopeInfo(envelope, null).IsComplete);
            // Seven bytes exceed the maximum of six and are refused with
            // ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => Session.Gateway_UploadEnvelope(new byte[7], 0, true));

            var mid = new MediaId { MediaGuid = Guid.NewGuid() };
            // The confirmed URL ends with the DEM type, the media Guid and the label as path
            // segments.
            Assert.EndsWith("/upload/FFX/" + mid.MediaGuid + "/a.txt", Session.ConfirmUploadLocation(DEMType.FFX, mid, new MediaProperties(), new MediaContents { MediaLabel = "a.txt" }).Url);
        }

        [Fact]
        public void SessionXml_KeepsWhatTheServerSent()
        {
            Server.EncryptedEntropy = new byte[] { 3, 2, 1 };
            Server.AccountInformation = new UserAccountInfo { Roles = new[] { "Sender" } };
            Server.Policies = new[] { new Policy { Id = "p1", IsActive = true } };
            Session.Synchronise();
            // A round trip through XmlSerializer. Everything the server sent must survive in the
            // XML, and the factory is assigned to the read session before it contacts the server.
            var serializer = new XmlSerializer(typeof(UserSession));
            var xml = new StringWriter();
            serializer.Serialize(xml, Session);

            using (var read = (UserSession)serializer.Deserialize(new StringReader(xml.ToString())))
            {
                read.ConnectionFactory = Factory;
                // A single Synchronise that brought entropy leaves EEVersion at 1.
                Assert.Equal(1, read.Version.EEVersion);
                Assert.Equal(new byte[] { 1, 2, 3 }, read.UserEntropy.GetBytes());
                Assert.Equal(new[] { "p1" }, read.Policies.GetActiveIds());
                Assert.True(read.HasRole("Sender"));
                // The version read back matches the server, so a sync from the restored session
                // finds nothing new.
                Assert.False(read.Synchronise());
            }
        }
    }
}
