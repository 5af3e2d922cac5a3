/*
 * Reasons a configuration could not be obtained: invalid XML, an HTTP failure or a network
 * failure.
 */
namespace MPUpdater.Core.Service.API
{
    public enum ConfigurationErrorReason
    {
        InvalidXml,
        HttpError,
        NetworkError
    }
}
