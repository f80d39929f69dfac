/*
 * Turns Environment.OSVersion into a readable operating system name. It checks the platform first,
 * and for the Win32Windows and Win32NT families also the exact major and minor version. A version
 * pair not listed in those families falls back to plain "Windows", and a platform not matched
 * returns the runtime's own VersionString.
 */
using System;

namespace JaneStyleSync2ch.Helpers
{
    public static class Version
    {
        public static string GetVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            // In this family every listed name shares major version 4, and only the minor number
            // tells them apart: 0, 10 or 90.
            if (os.Platform == PlatformID.Win32Windows)
            {
                if (os.Version.Major == 4)
                {
                    if (os.Version.Minor == 0)
                    {
                        return "Windows 95";
                    }
                    else if (os.Version.Minor == 10)
                    {
                        return "Windows 98";
                    }
                    else if (os.Version.Minor == 90)
                    {
                        return "Windows Me";
                    }
                }
                // Reached for any pair not matched above, e.g. major 4 with minor 20, or any other
                // major version.
                return "Windows";
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                // NT versions are matched as exact pairs. For example, 6.1 passes the major-6 test
                // and then the minor-1 test, giving "Windows 7".
                if (os.Version.Major == 3)
                {
                    if (os.Version.Minor == 1)
                    {
                        return "Windows NT 3.1";
                    }
                    else if (os.Version.Minor == 5)
                    {
                        return "Windows NT 3.5";
                    }
                    else if (os.Version.Minor == 51)
                    {
                        return "Windows NT 3.51";
                    }
                }
                else if (os.Version.Major == 4)
                {
                    if (os.Version.Minor == 0)
                    {
                        return "Windows NT 4.0";
                    }
                }
                else if (os.Version.Major == 5)
                {
                    if (os.Version.Minor == 0)
                    {
                        return "Windows 2000";
                    }
                    else if (os.Version.Minor == 1)
                    {
                        return "Windows XP";
                    }
                    else if (os.Version.Minor == 2)
                    {
                        return "Windows Server 2003";
                    }
                }
                else if (os.Version.Major == 6)
                {
                    if (os.Version.Minor == 0)
                    {
                        return "Windows Vista";
                    }
                    else if (os.Version.Minor == 1)
                    {
                        return "Windows 7";
                    }
                    else if (os.Version.Minor == 2)
                    {
                        return "Windows 8";
                    }
                }
                // Catch-all for NT pairs with no case above, such as 6.3 or 10.0, which both yield
                // plain "Windows".
                return "Windows";
            }
            else if (os.Platform == PlatformID.Win32S)
            {
                return "Win32s";
            }
            else if (os.Platform == PlatformID.WinCE)
            {
                return "Windows CE";
            }
            else if (os.Platform == PlatformID.Unix)
            {
                return "Unix";
            }
            else if (os.Platform == PlatformID.MacOSX)
            {
                return "Macintosh";
            }
            else if (os.Platform == PlatformID.Xbox)
            {
                return "Xbox 360";
            }
            // Any PlatformID value not tested above returns the runtime's VersionString unchanged,
            // so the result is not always a short name.
            return os.VersionString;
        }
    }
}
