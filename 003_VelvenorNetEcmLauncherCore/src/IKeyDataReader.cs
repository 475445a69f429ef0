/*
 * Contract that reads a KeyData value for a given key string.
 */
using Velvenor.NetEcm.Licensing.Common;

namespace Velvenor.NetEcm.Launcher.Core
{
    public interface IKeyDataReader
    {
        KeyData Read(string key);
    }
}
