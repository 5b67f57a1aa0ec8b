// Stand-in for the outside client library of the connection point server, which can't be had
// here: the connection interface and the fault the server raises.
using System;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    public interface IServiceConnection
    {
        SynchronisationUpdate Synchronize(SynchronisationVersion version, string[] activePolicyIds);
        int SaveUserSettings(byte[] userSettings);
        MediaInfo Register(DEMType demType, MediaId mid, MediaProperties properties, SecretSerializerProtected key, MediaContents contents);
        string Ping();
        UploadLocation ConfirmUploadLocation(DEMType demType, MediaId mid, MediaProperties properties, MediaContents contents);
        MediaInfo UpdateProperties(MediaId mid, MediaProperties properties, Guid[] requestsToDelete);
        MediaInfo SetMediaStatus(MediaId mid, MediaStatus status);
        MediaSearchResult Search(Query query, MediaInfoComponents components, MediaSearchFlags flags);
        MediaSearchHistoryResult SearchMediaHistory(MediaId mid, Query query, MediaSearchFlags flags);
        MediaInfo FindMedia(MediaId mid, MediaInfoComponents components);
        Guid SendAccessRequest(MediaId mid, string message, bool notifyOnDecision);
        string GetWebReplyUrl(string mediaLabel, MediaAccessInfo info, byte[] originalMessageBody);
        string GetWebReplyUrl();
        MediaAccessInfo AccessMedia(MediaId mid);
        MediaAccessInfo AccessMediaEx(MediaAccessRequest request);
        PolicyNote[] GetPolicyNotes(MediaId mid, string[] policyNoteIds);
        EnvelopeInfo Gateway_GetEnvelopeInfo(byte[] envelopeData, byte[] packageKey);
        long Gateway_GetMaxUploadSize();
        void Gateway_UploadEnvelope(byte[] envelope, long offset, bool final);
    }

    public enum CPFaultCode
    {
        InvalidParameter,
        AccessDenied
    }

    public enum CPFaultSubCode
    {
        UnknownMedia,
        InappropriateMediaState
    }

    public class ConnectionPointException : Exception
    {
        public ConnectionPointException(CPFaultCode code, CPFaultSubCode subCode)
            : base(code + "/" + subCode)
        {
            CPFaultCode = code;
            CPFaultSubCode = subCode;
        }

        public CPFaultCode CPFaultCode { get; private set; }
        public CPFaultSubCode CPFaultSubCode { get; private set; }
    }
}
