using System;
using System.IO;
using Microsoft.Win32;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// This is a helper class to define the experimental setup. By default, the standard experiment mode is returned.
    /// </summary>
    public static class Experiment
    {
        /// <summary>
        /// This method tries to match input with an experiment type selection value and returns true in case of success with the selection as out value.
        /// </summary>
        /// <param name="input">String to match.</param>
        /// <param name="selection">The matching value as output value.</param>
        /// <returns>True in case of success, false otherwise.</returns>
        public static bool TryParse(string input, out Selection selection)
        {
            // Standard is the value handed back whenever no name matches.
            selection = Experiment.Selection.Standard;
            try
            {
                string[] names = Enum.GetNames(typeof(Selection));
                foreach (string name in names)
                {
                    // Only exact member names match, ignoring case. Numeric text such as "1" is
                    // not accepted, and a null input returns false.
                    if (name.Equals(input, StringComparison.InvariantCultureIgnoreCase))
                    {
                        selection = (Selection)Enum.Parse(typeof(Experiment.Selection), name);
                        return true;
                    }
                }
            }
            catch 
            {}

            return false;
        }

        /// <summary>
        /// This method analyzes the registry for the experiment mode setting and returns the mode, or null if none is set.
        /// </summary>
        public static Selection? GetRegistrySelection()
        {
            try
            {
                // A 64-bit process reads the Wow6432Node path directly, so both process bitnesses
                // reach the same 32-bit registry view.
                using (RegistryKey core = Registry.LocalMachine.OpenSubKey(Path.Combine(
                    (IntPtr.Size > 4) ? @"SOFTWARE\Wow6432Node\Brimerel Exactive" : @"SOFTWARE\Brimerel Exactive", "ME")))
                {
                    if (core != null)
                    {    // try ExperimentSelection first (new)
                        // ExperimentSelection wins, and OpMode is read only when it is absent.
                        // With neither present, the empty string fails to parse.
                        object  value = core.GetValue("ExperimentSelection", core.GetValue("OpMode", null)) ?? "";
                        Selection   mode;
                        if (TryParse(value.ToString().Trim(), out mode))
                            return mode;
                    }
                }
            }
            catch
            {}
            return null;
        }

        // We will perform a lazy evaluation.
        private static Selection? m_selection = null;

        /// <summary>
        /// This method returns the current experiment selection mode.
        /// </summary>
        public static Selection CurrentSelection
        {
            get
            {
                // The setting is read once and cached for the life of the process, so later
                // registry changes are not seen.
                if (m_selection == null)
                {
                    Selection?      selection = GetRegistrySelection();
                    // A missing, unreadable or unknown setting falls back to Standard.
                    m_selection = (selection != null) ? selection.GetValueOrDefault() : Selection.Standard;
                }
                return m_selection.Value;
            }
        } 

        /// <summary>
        /// This enum type defines the different experiment selections.
        /// </summary>
        public enum Selection
        {
            /// <summary>Standard experiment.</summary>
            Standard,
            /// <summary>Quantification experiment.</summary>
            Quantification
        }
    }
}
