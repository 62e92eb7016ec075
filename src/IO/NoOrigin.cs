using System.Linq;

namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// Implementation of a singular origin that is used to signal that a data consumer queries for isolated data (means data without
    /// any origin), this avoids any hidden conventions about no data.
    /// </summary>
    /// <remarks>
    /// To work it is important that RegistryId is <i>0</i> and RegistryName and InstrumentName must be <i>null</i>.
    /// </remarks>
    public class NoOrigin : IOrigin
    {
        /// <summary>
        /// Is the singular instance of this class.
        /// </summary>
        private static NoOrigin m_single = new NoOrigin();

        /// <summary>
        /// Initializes a new instance of the NoOrigin class.
        /// </summary>
        private NoOrigin()
        {
        }

        /// <summary>
        /// Gets the singular instance of this class.
        /// </summary>
        public static NoOrigin Singleton
        {
            get
            {
                // The private constructor and this static field make it the only instance, so a
                // reference comparison also identifies it.
                return m_single;
            }
        }

        #region IOrigin members

        /// <summary>
        /// Gets the registry IOId for the instrument that was the origin of the instrument.
        /// </summary>
        /// <remarks>
        /// This value must be equal to 0 for the singular <see cref="NoOrigin"/> instance.
        /// </remarks>
        public int RegistryId
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets the name of the registry (often equal to the tag name).
        /// </summary>
        /// <remarks>
        /// This value must be <i>null</i> for the singular <see cref="NoOrigin"/> instance.
        /// </remarks>
        public string RegistryName
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the real <i>user-decided</i> name of the instrument.
        /// </summary>
        /// <remarks>
        /// This value must be <i>null</i> for the singular <see cref="NoOrigin"/> instance.
        /// </remarks>
        public string InstrumentName
        {
            get
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Standard overloading of the Equals() method.
        /// </summary>
        /// <param name="obj">The object to compare with.</param>
        /// <returns>true if equal. Otherwise false.</returns>
        public override bool Equals(object obj)
        {
            IOrigin origin = obj as IOrigin;
            // Any IOrigin with RegistryId 0 equals this one, whatever its names. That is why
            // RegistryId must stay 0.
            return origin != null && origin.RegistryId == this.RegistryId;
        }

        /// <summary>
        /// Standard overloading of the GetHashCode operator.
        /// </summary>
        /// <returns>A value, calculated from the input of this origin object.</returns>
        public override int GetHashCode()
        {
            // This is always 0, which matches Equals comparing only RegistryId.
            return this.RegistryId.GetHashCode();
        }
    }
}
