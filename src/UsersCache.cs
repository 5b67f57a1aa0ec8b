using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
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

    /// <summary>
    /// A user's cache over a folder. Each item type has one instance per cache, read from the file
    /// its SdxCacheFile attribute names when that file exists, and written back there each time an
    /// item that is INotifyChanged raises Changed. A type without the attribute is kept in memory.
    /// </summary>
    public class UsersCache
    {
        private readonly Dictionary<Type, Object> _items = new Dictionary<Type, Object>();

        public UsersCache(string cacheFolder)
        {
            Directory.CreateDirectory(cacheFolder);
            CacheFolder = cacheFolder;
        }

        public string CacheFolder { get; private set; }

        public SentCache Sent => GetItem<SentCache>();

        /// <summary>
        /// The packages being made on this machine, kept in memory.
        /// </summary>
        public List<PackageTask> Tasks { get; } = new List<PackageTask>();

        public T GetItem<T>() where T : class, new()
        {
            lock (_items)
            {
                Object item;
                if (!_items.TryGetValue(typeof(T), out item))
                {
                    item = Load<T>();
                    _items.Add(typeof(T), item);
                }
                return (T)item;
            }
        }

        private T Load<T>() where T : class, new()
        {
            var attribute = (SdxCacheFileAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(SdxCacheFileAttribute));
            if (attribute == null)
                return new T();

            var path = Path.Combine(CacheFolder, attribute.Name + ".xml");
            var serializer = new XmlSerializer(typeof(T));
            T item;
            if (File.Exists(path))
            {
                using (var stream = File.OpenRead(path))
                {
                    item = (T)serializer.Deserialize(stream);
                }
            }
            else
            {
                item = new T();
            }
            var notifier = item as INotifyChanged;
            if (notifier != null)
            {
                notifier.Changed += (sender, e) =>
                {
                    lock (item)
                    {
                        System.Diagnostics.Trace.WriteLine("[UsersCache::Load] Writing " + path);
                        using (var stream = File.Create(path))
                        {
                            serializer.Serialize(stream, item);
                        }
                    }
                };
            }
            return item;
        }
    }
}
