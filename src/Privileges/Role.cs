using System;
using System.Globalization;

namespace Brimerel.Prometheus.Privileges
{
    #region RoleItem

    /// <summary>
    /// A privilege (role) that is held until its timeout
    /// </summary>
    public class RoleItem
    {
        /// <summary>
        /// Creates a role item
        /// </summary>
        /// <param name="privilege">machine name of the privilege</param>
        /// <param name="timeout">time at which the privilege expires</param>
        public RoleItem(string privilege, DateTime timeout)
        {
            Privilege = privilege;
            Timeout = timeout;
        }

        /// <summary>
        /// Machine name of the privilege
        /// </summary>
        public string Privilege { get; private set; }

        /// <summary>
        /// Time at which the privilege expires
        /// </summary>
        public DateTime Timeout { get; private set; }
    }

    #endregion

    #region Role

    /// <summary>
    /// The roles known to the suite, by machine name and by the name shown to the user
    /// </summary>
    public static class Role
    {
        /// <summary>
        /// The known roles
        /// </summary>
        public enum Set
        {
            /// <summary>The role every user holds</summary>
            Default = 0,
            /// <summary>The role of a service engineer</summary>
            Service = 1
        }

        private static readonly string[] m_machineNames = { "Default", "Service" };
        private static readonly string[] m_uiNames = { "Standard User", "Service Engineer" };

        /// <summary>
        /// Machine names of the roles every user holds
        /// </summary>
        public static string[] DefaultRoles
        {
            get { return new string[] { GetMachineNameOf(Set.Default) }; }
        }

        /// <summary>
        /// Returns the machine name of a role
        /// </summary>
        public static string GetMachineNameOf(Set set)
        {
            return m_machineNames[(int)set];
        }

        /// <summary>
        /// Tries to get the name of a role shown to the user; under the invariant culture it is the machine name
        /// </summary>
        /// <param name="set">the role</param>
        /// <param name="uiName">receives the name, or null if the role is unknown</param>
        /// <param name="culture">culture of the user interface</param>
        /// <returns>true if the role is known</returns>
        public static bool TryGetValue(Set set, out string uiName, CultureInfo culture)
        {
            if (set < Set.Default || set > Set.Service)
            {
                uiName = null;
                return false;
            }
            uiName = culture.Equals(CultureInfo.InvariantCulture) ? m_machineNames[(int)set] : m_uiNames[(int)set];
            return true;
        }

        /// <summary>
        /// Returns the name shown to the user of a privilege given by machine name; unknown privileges keep their name
        /// </summary>
        public static string GetUiNameOf(string machineName, CultureInfo culture)
        {
            int index = Array.FindIndex(m_machineNames, name => name.Equals(machineName, StringComparison.InvariantCultureIgnoreCase));
            string uiName;
            if (index < 0 || !TryGetValue((Set)index, out uiName, culture))
            {
                return machineName;
            }
            return uiName;
        }
    }

    #endregion
}
