using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// The servers the user uploads to, kept in the user cache and uploaded with the user
    /// settings. ClearAll and AddRange raise Changed.
    /// </summary>
    [XmlRoot("uploadServers")]
    [SdxCacheFile("uploadservers")]
    public class UploadServerManager : INotifyChanged
    {
        public event EventHandler Changed;

        [XmlElement("Server")]
        public List<string> Items { get; set; } = new List<string>();

        public void ClearAll()
        {
            Items.Clear();
            OnChanged();
        }

        public void AddRange(IEnumerable<string> servers)
        {
            Items.AddRange(servers);
            OnChanged();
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
