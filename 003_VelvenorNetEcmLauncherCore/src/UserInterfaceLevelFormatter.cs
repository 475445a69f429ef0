/*
 * Turns a UserInterfaceLevel into a command-line switch: None gives an empty string, QN gives /qn
 * and QR gives /qr, using the lowercased enum name after a slash.
 */
using System;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class UserInterfaceLevelFormatter
    {
        public static string ToString(UserInterfaceLevel userInterfaceLevel)
        {
            if (userInterfaceLevel == UserInterfaceLevel.None)
            {
                return string.Empty;
            }
            return "/" + userInterfaceLevel.ToString().ToLower();
        }
    }
}
