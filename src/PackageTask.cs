using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// A package still being made on this machine; its record is changed here, not on the server.
    /// </summary>
    public class PackageTask
    {
        public PackageTask(MediaInfo mediaInfo)
        {
            MediaInfo = mediaInfo;
        }

        public MediaInfo MediaInfo { get; private set; }

        public void UpdateMediaProperties(MediaProperties properties)
        {
            MediaInfo.Properties = properties;
        }
    }
}
