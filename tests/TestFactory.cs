using System;
using System.IO;
using System.Linq;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Xunit;

namespace Obrabex.Sdx.EsiLibrary.Tests
{
    /// <summary>
    /// The caller's part in the tests: the stand-in server and a UsersCache over a temporary folder.
    /// Entropy is "encrypted" by reversing its bytes.
    /// </summary>
    internal sealed class TestFactory : IConnectionFactory
    {
        private readonly UsersCache _cache;

        public TestFactory(InMemoryServiceConnection server, string folder)
        {
            Server = server;
            _cache = new UsersCache(folder);
        }

        public InMemoryServiceConnection Server { get; private set; }

        public IServiceConnection GetConnection()
        {
            return Server;
        }

        public UsersCache GetCache()
        {
            return _cache;
        }

        public Secret DecryptUserEntropy(byte[] encryptedEntropy)
        {
            return new Secret(encryptedEntropy.Reverse().ToArray());
        }
    }

    /// <summary>
    /// A session over a new cache folder and stand-in server for each test.
    /// </summary>
    public abstract class SessionTestBase : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "esi-tests", Guid.NewGuid().ToString("N"));
        internal readonly TestFactory Factory;
        protected readonly UserSession Session;

        protected SessionTestBase()
        {
            Factory = new TestFactory(new InMemoryServiceConnection(), Folder);
            Session = new UserSession(Factory);
        }

        protected InMemoryServiceConnection Server => Factory.Server;

        /// <summary>
        /// A new session over the same folder and server, as after a restart.
        /// </summary>
        protected UserSession Reopen()
        {
            return new UserSession(new TestFactory(Server, Folder));
        }

        protected void GoOffline()
        {
            Server.Unreachable = true;
            Session.CheckConnectionState();
        }

        /// <summary>
        /// Registers a new FFX package with a key cached in Keys, and returns it.
        /// </summary>
        protected MediaInfo Register(byte[] key, string description = "A package")
        {
            var info = new MediaInfo
            {
                Id = new MediaId { MediaGuid = Guid.NewGuid() },
                DEMType = DEMType.FFX,
                Properties = new MediaProperties { Description = description },
                Contents = new MediaContents { MediaLabel = "label.txt", FileInfo = new MediaFileInfo { Length = 5 } }
            };
            Session.Keys.CacheKey(UserSession.MediaInfoToKeyIdentifier(info), new Secret(key), null, null);
            Session.RegisterPackage(info);
            return info;
        }

        protected static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < until)
                System.Threading.Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Session.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
