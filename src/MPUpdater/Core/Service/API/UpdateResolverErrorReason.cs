/*
 * Reasons update resolving can fail: bad data, or an HTTP, network or filesystem error.
 */
namespace MPUpdater.Core.Service.API
{
    public enum UpdateResolverErrorReason
    {
        DataError,
        HttpError,
        NetworkError,
        FilesystemError
    }
}
