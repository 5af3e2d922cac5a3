namespace MPUpdater.Core.Service.API
{
    /// <summary>
    /// All: any Windows version; Win10: Windows 10 or later only.
    /// </summary>
    public enum SupportedOS
    {
        All,
        Win10
    }
}
