namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// Unknown is the default value of this enum: a session is neither online nor offline until
    /// it has reached the server or failed to.
    /// </summary>
    public enum ConnectionType
    {
        Unknown,
        Online,
        Offline
    }
}
