/*
 * Keeps policy notes as XML files in CacheFolder, one per note and named from its id. AddRange
 * writes them, replacing any file with the same id, and TryAndLoad reads one back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// Policy notes kept as files in CacheFolder, one a note, named by the note's id.
    /// </summary>
    public class PolicyNoteCache
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PolicyNote));

        public string CacheFolder { get; set; }

        public bool TryAndLoad(string id, out PolicyNote note)
        {
            note = null;
            var path = NotePath(id);
            // A missing file gives false with note left null. A file that exists but does not
            // parse throws from Deserialize instead.
            if (!File.Exists(path))
                return false;
            using (var stream = File.OpenRead(path))
            {
                note = (PolicyNote)Serializer.Deserialize(stream);
            }
            return true;
        }

        public void AddRange(IEnumerable<PolicyNote> notes)
        {
            Directory.CreateDirectory(CacheFolder);
            foreach (var note in notes)
            {
                using (var stream = File.Create(NotePath(note.Id)))
                {
                    Serializer.Serialize(stream, note);
                }
            }
        }

        private string NotePath(string id)
        {
            // The id is percent-escaped so characters such as '/' cannot leave the folder or break
            // the name: the id "a/b" becomes "a%2Fb.xml".
            return Path.Combine(CacheFolder, Uri.EscapeDataString(id) + ".xml");
        }
    }
}
