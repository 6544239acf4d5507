using System;

namespace Jalrivan.Common
{
    public enum OsType
    {
        Windows,
        Mac,
        Linux
    }

    public static class EnvironmentUtils
    {
        public static OsType GetOsType()
        {
            if (OperatingSystem.IsWindows())
            {
                return OsType.Windows;
            }

            return OperatingSystem.IsMacOS() ? OsType.Mac : OsType.Linux;
        }
    }
}
