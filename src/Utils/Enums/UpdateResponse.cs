/*
 * Outcomes of an agent update check: downloaded, not needed, or failed.
 */
namespace Tulpep.Zallario.Utils.Enums
{
    public enum UpdateResponse
    {
        UpdateDownloaded,
        NoUpdateRequired,
        GeneralError
    }
}
