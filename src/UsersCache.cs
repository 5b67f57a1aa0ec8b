using System;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// Supplies the service connection, the user cache and entropy decryption to library code.
    /// </summary>
    public interface IConnectionFactory
    {
        ClientServer.CSLib.IServiceConnection GetConnection();
        UsersCache GetCache();
        Secret DecryptUserEntropy(byte[] encryptedEntropy);
    }

    public interface INotifyChanged
    {
        event EventHandler Changed;
    }

    /// <summary>
    /// Unknown is the default value of this enum.
    /// </summary>
    public enum NetworkChangeType
    {
        Unknown,
        Status,
        Added,
        Removed
    }
}
