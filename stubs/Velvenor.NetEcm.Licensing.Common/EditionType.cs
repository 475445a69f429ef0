// Stand-in for the maker's licensing library (Velvenor.NetEcm.Licensing.Common), which can't be
// had here. It holds only the members that the launcher calls.
namespace Velvenor.NetEcm.Licensing.Common
{
    /// <summary>
    /// The edition that a licence key unlocks.
    /// </summary>
    public enum EditionType
    {
        FreeWare
    }
}
