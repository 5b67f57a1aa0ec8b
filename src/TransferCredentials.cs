namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// The user's transfer credentials, got from the user cache.
    /// </summary>
    public class TransferCredentials
    {
    }
}
