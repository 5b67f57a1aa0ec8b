using System;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// Names the file of the user cache folder that an item of this type is kept in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SdxCacheFileAttribute : Attribute
    {
        public SdxCacheFileAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
