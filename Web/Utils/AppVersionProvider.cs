/*
 * Reports an assembly's version: its informational version if present, else its assembly version
 * number, else "unknown".
 */
using System;
using System.Reflection;

namespace Web.Utils
{
    public static class AppVersionProvider
    {
        public static string GetVersion(Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "unknown";
        }
    }
}
