/*
 * Kind of driver file; InfFile is the kind that InstallDriverHelper.InstallInfDriver installs.
 */
namespace MPUpdater.Core.Service.API
{
    public enum DriverType
    {
        ExeFile,
        InfFile
    }
}
