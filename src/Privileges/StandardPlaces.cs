using System;

namespace Brimerel.Prometheus.Privileges
{
    /// <summary>
    /// Location of ExactiveReportServer files
    /// </summary>
    public static class StandardPlaces
    {
        /// <summary>
        /// License File Location
        /// </summary>
        public static string[] LicenseFiles
        {
            get { return m_licenseFiles; }
        }
        /// <summary>
        /// The single entry is the machine-wide common application data folder, resolved once when
        /// the type initializes.
        /// </summary>
        private static string[] m_licenseFiles = 
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
        };
    }
}
