/*
 * Holds a user's address book and upload server list, and turns them into XML bytes and back under
 * a userSettings root. One serializer is shared by both directions.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Obrabex.Sdx.EsiLibrary
{
    [Serializable]
    [XmlRoot("userSettings")]
    [SdxCacheFile("settings")]
    public class UserSettings
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UserSettings));

        /// <summary>
        /// Malformed XML gives null instead of an exception, so callers must handle null.
        /// </summary>
        internal static UserSettings Deserialize(byte[] data)
        {
            try
            {
                using (var stream = new MemoryStream(data))
                {
                    return (UserSettings)Serializer.Deserialize(stream);
                }
            }
            catch (InvalidOperationException)
            {
                // This error is returned if there was a XML deserialization error
                return null;
            }
        }

        internal byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, this);
                // ToArray copies all the written bytes, whatever the stream position.
                return stream.ToArray();
            }
        }

        [XmlArrayItem("Contact")]
        public AddressBook AddressBook { get; set; }

        [XmlElement("ServerCache", IsNullable = true)]
        public UploadServerManager UploadServers { get; set; }
    }
}
