// Stand-in for the outside data types that the connection point server exchanges, which can't be
// had here: plain XML-serializable records.
using System;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    public enum DEMType
    {
        Standard,
        FFX
    }

    public enum MediaStatus
    {
        Enabled,
        Disabled
    }

    [Flags]
    public enum MediaInfoComponents
    {
        None = 0,
        Properties = 1,
        Contents = 2,
        RequestSummary = 4,
        All = Properties | Contents | RequestSummary
    }

    public class MediaId
    {
        public Guid MediaGuid { get; set; }
    }

    public class MediaProperties
    {
        public string Description { get; set; }
        public DateTime? BurningUtc { get; set; }
        public DateTime? NotAfterUtc { get; set; }
    }

    public class MediaFileInfo
    {
        public long Length { get; set; }
    }

    public class MediaContents
    {
        public string MediaLabel { get; set; }
        public MediaFileInfo FileInfo { get; set; }
    }

    public class MediaInfo
    {
        public MediaId Id { get; set; }
        public DEMType DEMType { get; set; }
        public MediaProperties Properties { get; set; }
        public MediaContents Contents { get; set; }
        public DateTime RegistrationUtc { get; set; }
        public DateTime? LastAccessUtc { get; set; }
        public MediaStatus Status { get; set; }

        /// <summary>
        /// The request summary: how many access requests are pending.
        /// </summary>
        public int PendingAccessRequests { get; set; }
    }

    public class Restriction
    {
        public string Id { get; set; }
        public bool IsOptional { get; set; }
    }

    public class CreatorInfo
    {
    }

    public class MediaAccessInfo
    {
        public Secret Key { get; set; }
        public MediaStatus Status { get; set; }
        public Restriction[] RestrictionList { get; set; }
        public DateTime? CacheUntilUtc { get; set; }
    }

    public class MediaAccessRequest
    {
        public MediaId MediaId { get; set; }
        public string[] AcceptedPolicyIds { get; set; }
    }

    public class UploadLocation
    {
        public string Url { get; set; }
    }

    public class EnvelopeInfo
    {
        public long ReceivedBytes { get; set; }
        public bool IsComplete { get; set; }
    }
}
