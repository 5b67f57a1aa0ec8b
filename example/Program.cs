// The caller's part: its own connection factory over the stand-in server and a cache folder, and
// a session that registers, searches, finds and opens a package online, then offline.
using System;
using System.IO;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.EsiLibrary;

var entropyKey = Aes.Create();
var server = new InMemoryServiceConnection
{
    AccountInformation = new UserAccountInfo { Roles = new[] { "Sender" } },
    CacheUntilUtc = DateTime.UtcNow.AddDays(7),
    EncryptedEntropy = entropyKey.EncryptCbc(RandomNumberGenerator.GetBytes(32), entropyKey.IV)
};
var cacheFolder = Path.Combine(Path.GetTempPath(), "esi-example");
// Clearing the folder makes each run start with an empty user cache, so nothing kept by an earlier
// run can answer the offline calls at the end.
if (Directory.Exists(cacheFolder))
    Directory.Delete(cacheFolder, true);

using var session = new UserSession(new ExampleFactory(server, new UsersCache(cacheFolder), entropyKey));
Console.WriteLine("Synchronise changed: " + session.Synchronise() + "; " + session.ConnectionType
    + "; entropy " + session.UserEntropy.GetBytes().Length + " bytes; sender: " + session.HasRole("Sender"));

var package = new MediaInfo
{
    Id = new MediaId { MediaGuid = Guid.NewGuid() },
    DEMType = DEMType.FFX,
    Properties = new MediaProperties { Description = "Quarterly report" },
    Contents = new MediaContents { MediaLabel = "report.pdf", FileInfo = new MediaFileInfo { Length = 2048 } }
};
var keyId = UserSession.MediaInfoToKeyIdentifier(package);
var packageKey = RandomNumberGenerator.GetBytes(32);
// The package key goes into the session's kept keys under the id built from the package, with no
// restrictions. The online and offline key checks below compare against these bytes.
session.Keys.CacheKey(keyId, new Secret(packageKey), null, null);
session.RegisterPackage(package);
var everyPackage = new Query(new Expression());
var request = new MediaAccessRequest { MediaId = package.Id };

Console.WriteLine("Online search: " + session.SearchPackages(everyPackage, MediaInfoComponents.All).TotalRecords + " package(s)");
Console.WriteLine("Online find: " + session.FindMedia(package.Id, MediaInfoComponents.All).Properties.Description);
Console.WriteLine("Online key is the registered one: " + session.AccessPackage(keyId.Type, request).Key.GetBytes().AsSpan().SequenceEqual(packageKey));

server.Unreachable = true;
session.CheckConnectionState();
Console.WriteLine("Connection: " + session.ConnectionType);
Console.WriteLine("Offline find: " + session.FindMedia(package.Id, MediaInfoComponents.All).Contents.MediaLabel);
Console.WriteLine("Offline search: " + session.SearchPackages(everyPackage, MediaInfoComponents.All).TotalRecords + " package(s)");
Console.WriteLine("Offline key is the registered one: " + session.AccessPackage(keyId.Type, request).Key.GetBytes().AsSpan().SequenceEqual(packageKey));

/// <summary>
/// Hands the session the stand-in server and the cache, and decrypts the entropy with the
/// caller's own key.
/// </summary>
internal class ExampleFactory : IConnectionFactory
{
    private readonly IServiceConnection _connection;
    private readonly UsersCache _cache;
    private readonly Aes _entropyKey;

    public ExampleFactory(IServiceConnection connection, UsersCache cache, Aes entropyKey)
    {
        _connection = connection;
        _cache = cache;
        _entropyKey = entropyKey;
    }

    public IServiceConnection GetConnection()
    {
        return _connection;
    }

    public UsersCache GetCache()
    {
        return _cache;
    }

    /// <summary>
    /// Reverses the encryption done when the server was set up: 32 random bytes under CBC with its
    /// default padding became 48 bytes, which decrypt back to 32.
    /// </summary>
    public Secret DecryptUserEntropy(byte[] encryptedEntropy)
    {
        return new Secret(_entropyKey.DecryptCbc(encryptedEntropy, _entropyKey.IV));
    }
}
