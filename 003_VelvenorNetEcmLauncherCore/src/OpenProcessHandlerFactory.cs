/*
 * Chooses the open-process handler by licence edition: a FreeWare key gets FreeOpenProcessHandler,
 * every other edition gets OpenProcessHandler, and both are built from the same config.
 */
using Velvenor.NetEcm.Licensing.Common;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class OpenProcessHandlerFactory
    {
        public static IOpenProcessHandler Create(KeyData keyData, OpenProcessHandlerConfig config)
        {
            if (keyData.EditionType == EditionType.FreeWare)
            {
                return new FreeOpenProcessHandler(config);
            }
            else
            {
                return new OpenProcessHandler(config);
            }
        }
    }
}
