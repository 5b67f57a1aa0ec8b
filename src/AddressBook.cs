using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// The user's contacts, kept in the user cache and uploaded with the user settings. Every
    /// change raises Changed.
    /// </summary>
    [XmlRoot("addressBook")]
    [SdxCacheFile("addressbook")]
    public class AddressBook : ObservableCollection<string>, INotifyChanged
    {
        public event EventHandler Changed;

        public AddressBook()
        {
            CollectionChanged += (sender, e) =>
            {
                if (Changed != null)
                {
                    Changed(this, EventArgs.Empty);
                }
            };
        }

        /// <summary>
        /// Adds the contacts of the server's copy that are not here yet; null leaves the book as
        /// it is.
        /// </summary>
        public void Sync(AddressBook serverCopy)
        {
            if (serverCopy == null)
                return;
            foreach (var contact in serverCopy)
            {
                if (!Contains(contact))
                    Add(contact);
            }
        }
    }
}
