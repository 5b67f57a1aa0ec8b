namespace Obrabex.Sdx.EsiLibrary
{
    /// <summary>
    /// The user's transfers, got from the user cache.
    /// </summary>
    public class TransferCache
    {
    }
}
