/*
 * Builds one text line naming the assembly behind each given object: Names walks the array and
 * calls Add for each entry. It then adds entries for this type's own assembly and for the
 * StringBuilder's assembly. Each entry has the form {full name, "location", "configuration"}.
 */
using System.Text;
using System.Reflection;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// This class is used to describe class names.
    /// </summary>
    public class Classes
    {
        #region Construction
        /// <summary>
        /// The constructor is private, yet Names still creates an instance so that Add can reach
        /// this type's assembly.
        /// </summary>
        private Classes() { }
        #endregion Construction

        #region Interface
        private static void	Add(object o, StringBuilder sb)
		{
            Assembly        assembly = o.GetType().Assembly;
            sb.Append('{');
            sb.Append(assembly.FullName);
            sb.Append(", \"");
            sb.Append(assembly.Location);
            sb.Append('"');
            sb.Append(", \"");
            // If reading the attribute throws, the configuration field is left as empty quotes and
            // the entry is still closed.
            try
            {
                object[]    atts = assembly.GetCustomAttributes(
                    typeof (AssemblyConfigurationAttribute), false); 
                // Configuration is written only when exactly one such attribute exists; otherwise
                // the quotes stay empty.
                if (atts != null && atts.Length == 1)
                {
                    AssemblyConfigurationAttribute attrib = atts[0] as AssemblyConfigurationAttribute;
                    if (attrib != null)
                        sb.Append(attrib.Configuration);
                }
            }
            catch {}
            sb.Append('"');
            sb.Append('}');
		}

        /// <summary>
        /// This method returns the list of classes as a single string.
        /// </summary>
        /// <param name="classes">The class list.</param>
        public static string	Names(object[] classes)
		{
            StringBuilder   sb = new StringBuilder(512);
            foreach (object oo in classes)
            {
                Add(oo, sb);
                sb.Append("; ");
            }
            // These two entries always follow the caller's list. An empty array therefore still
            // yields two entries: this assembly's, then the one that defines StringBuilder.
            Add(new Classes(), sb);
            sb.Append("; ");
            Add(sb, sb);
            return sb.ToString();
		}
        #endregion 
    }
}
