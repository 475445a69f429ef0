/*
 * Physical or virtual installation; MetadataInfo formats it into its string.
 */
namespace Velvenor.NetEcm.Launcher.Core
{
    public enum InstallationType
    {
        Physical,
        Virtual
    }
}
