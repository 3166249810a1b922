using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>Driver files information</summary>
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>Informational version of the assembly, else its version, "" when none</summary>
        public static string driverVersion(Assembly assembly)
        {
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(informational))
            {
                return informational;
            }
            return assembly.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
