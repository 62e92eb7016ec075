using System;
using System.Collections.Generic;

namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// Describes a licence of a feature.
    /// </summary>
    public class LicenseDescription
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseDescription"/> class.
        /// </summary>
        /// <param name="timeout">The time at which the licence expires.</param>
        public LicenseDescription(DateTime timeout)
        {
            this.Timeout = timeout;
        }

        /// <summary>
        /// Gets the time at which the licence expires.
        /// </summary>
        public DateTime Timeout { get; private set; }
    }

    /// <summary>
    /// The licences of an instrument by feature name.
    /// </summary>
    public class LicenseDescriptionDictionary : Dictionary<string, LicenseDescription>
    {
    }
}
