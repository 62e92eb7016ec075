using Brimerel.Exactive.Licensing;
using Brimerel.Prometheus.Data;
using System;

namespace Brimerel.Prometheus.Client
{
    /// <summary>
    /// Provides instrument properties CHNG 388101 ,  388079 - This class is used in MethodValidationHelper.cs
    /// </summary>
    public class MethodValidationInstrumentProperties
    {
        #region Public Constants

        /// <summary>
        /// These strings are the feature keys IsValid accepts. Matching uses the string value, not
        /// the member name, so DynamicRtName matches "RTC" and VariableDiaName matches "vDia".
        /// </summary>
        public const string RequiredFeaturesName = "RequiredLicenses";
        public const string ErrorCausingLicensesName = "ErrorCausingLicenses";
        public const string D20Name = "D20";
        public const string LetterboxName = "Letterbox";
        public const string DynamicRtName = "RTC";
        public const string TrappingPressureControlName = "TrappingPressureControl";
        public const string IncreasedResolutionName = "IncreasedResolution";
        public const string EnhancedResolutionName = "EnhancedResolution";
        public const string ProteinModeName = "ProteinMode";
        public const string LongListSupportName = "LongListSupport";
        public const string VariableDiaName = "vDia";
        public const string HighMassRangeName = "HighMassRange";
        public const string LabileCompoundsName = "LabileCompounds";
        public const string ExtraUserParametersName = "ExtraUserParameters";

        #endregion Public Constants

        /// <summary>
        /// Initializes a new instance of the <see cref="MethodValidationInstrumentProperties"/> class from method
        /// validation instrument.
        /// </summary>
        /// <param name="instrumentValues">Instrument values object to update the current state based on the instrument</param>
        public MethodValidationInstrumentProperties(IPrometheusInstrumentValues instrumentValues)
        {
            // instrumentValues must not be null. The three values are read once here, and nothing
            // else in this class reads instrumentValues again.
            this.InstrumentProperties = instrumentValues.InstrumentProperties;
            this.Licenses = instrumentValues.SelectableLicenses;
            this.SystemTemplatePath = instrumentValues.SystemTemplatePath;
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="MethodValidationInstrumentProperties"/> class from being
        /// created.
        /// </summary>
        protected MethodValidationInstrumentProperties()
        {
        }

        /// <summary>
        /// Occurs when instrument properties or settings update.
        /// </summary>
        public event EventHandler PropertiesChanged;

        /// <summary>
        /// Gets or sets InstrumentProperties.
        /// </summary>
        public InstrumentProperties InstrumentProperties { get; protected set; }

        /// <summary>
        /// Gets or sets license descriptions.
        /// </summary>
        public LicenseDescriptionDictionary Licenses { get; protected set; }

        /// <summary>
        /// Gets or sets SystemTemplatePath.
        /// </summary>
        public string SystemTemplatePath { get; protected set; }

        /// <summary>
        /// Checks if a feature is licensed,
        /// </summary>
        /// <param name="feature">Feature to check</param>
        /// <returns>True if it's licensed</returns>
        private bool IsLicensed(string feature)
        {
            // A null or empty feature counts as licensed, so an empty requirement never blocks.
            if (string.IsNullOrEmpty(feature))
            {
                return true;
            }

            LicenseDescription description;
            // The license must be in the table and its Timeout must be strictly later than the
            // local clock. A null license table means nothing is licensed.
            if ((null != this.Licenses) && this.Licenses.TryGetValue(feature, out description) && description.Timeout > DateTime.Now)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if an instrument features are available.
        /// </summary>
        /// <param name="feature">Feature to check.</param>
        /// <returns>Returns true if it's present.</returns>
        private bool IsFeaturePresent(string feature)
        {
            // As in IsLicensed, a null or empty feature counts as present.
            if (string.IsNullOrEmpty(feature))
            {
                return true;
            }

            // Without instrument properties no feature is present, and validity then rests on
            // licenses alone.
            if (null != this.InstrumentProperties)
            {
                // RT features
                if (feature.Equals(DynamicRtName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Dynamic RT depends on the instrument type, not on a property flag. Any type
                    // other than these three reports it absent.
                    InstrumentType type = this.InstrumentProperties.InstrumentType;
                    if (type == InstrumentType.QExactivePlus || type == InstrumentType.QExactiveHf || type == InstrumentType.QExactiveHfx)
                    {
                        return true;
                    }
                }

                // NCE
                if (feature.Equals(LetterboxName, StringComparison.InvariantCultureIgnoreCase) && this.InstrumentProperties.HasLetterbox)
                {
                    return true;
                }

                // D20
                if (feature.Equals(D20Name, StringComparison.InvariantCultureIgnoreCase) && this.InstrumentProperties.HasD20)
                {
                    return true;
                }

                // Q MR
                if (feature.Equals(TrappingPressureControlName, StringComparison.InvariantCultureIgnoreCase) && this.InstrumentProperties.HasTrappingPressureControl)
                {
                    return true;
                }

                // Protein mode is present for the protein mode and bio pharma mass ranges
                if (feature.Equals(ProteinModeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (InstrumentProperties.MassRange == InstrumentProperties.MassRangeType.ProteinMode)
                    {
                        return true;
                    }
                    if (InstrumentProperties.MassRange == InstrumentProperties.MassRangeType.BioPharma)
                    {
                        return true;
                    }
                }

                // 240k and 140/280k Eclipse
                if (feature.Equals(EnhancedResolutionName, StringComparison.InvariantCultureIgnoreCase) && this.InstrumentProperties.HasEnhancedResolution)
                {
                    return true;
                }

                // High mass range is present only on the BioPharma mass range, which also counts
                // as protein mode above.
                if (feature.Equals(HighMassRangeName, StringComparison.InvariantCultureIgnoreCase) && this.InstrumentProperties.MassRange == InstrumentProperties.MassRangeType.BioPharma)
                {
                    return true;
                }
            }

            // Names with no branch above always end here as absent: LongListSupport, vDia,
            // LabileCompounds, IncreasedResolution and ExtraUserParameters. IsValid then accepts
            // them only through a current license.
            return false;
        }

        /// <summary>
        /// The is feature present or license present.
        /// </summary>
        /// <param name="feature">
        /// The feature.
        /// </param>
        /// <returns>
        /// True if feature or license is present.
        /// </returns>
        private bool IsLicenseOrFeaturePresent(string feature)
        {
            // Short-circuits: the license table is not checked when the feature is present.
            return this.IsFeaturePresent(feature) || this.IsLicensed(feature);
        }

        /// <summary>
        /// The is license and feature present.
        /// </summary>
        /// <param name="feature">
        /// The feature.
        /// </param>
        /// <returns>
        /// True if both feature and license is present.
        /// </returns>
        private bool IsLicenseAndFeaturePresent(string feature)
        {
            // Both must hold; a license alone is not enough, and neither is the hardware alone.
            return this.IsFeaturePresent(feature) && this.IsLicensed(feature);
        }

        /// <summary>
        /// Indicates whether an item is valid or not.
        /// Uncertain specification from business team, coded according to the recommendation.
        /// </summary>
        /// <param name="feature">Requirement string</param>
        /// <returns>True when available, false otherwise.</returns>
        public bool IsValid(string feature)
        {
            // ProteinMode and HighMassRange need both hardware and license. EnhancedResolution
            // needs both, except on QExactiveUhmr where the license alone is enough. Every other
            // name needs either one. For example, RTC on a QExactiveHf is valid with no license.
            bool validCondition;
            if (ProteinModeName.Equals(feature, StringComparison.InvariantCultureIgnoreCase) ||
                HighMassRangeName.Equals(feature, StringComparison.InvariantCultureIgnoreCase))
            {
                validCondition = this.IsLicenseAndFeaturePresent(feature);
            }
            else if (EnhancedResolutionName.Equals(feature, StringComparison.InvariantCultureIgnoreCase))
            {
                // This branch reads InstrumentProperties directly, so it requires
                // InstrumentProperties to be set.
                if (InstrumentType.QExactiveUhmr == this.InstrumentProperties.InstrumentType)
                {
                    validCondition = this.IsLicensed(feature);
                }
                else
                {
                    validCondition = this.IsLicenseAndFeaturePresent(feature);
                }
            }
            else
            {
                // A null or empty feature reaches this branch and is valid.
                validCondition = this.IsLicenseOrFeaturePresent(feature);
            }
            return validCondition;
        }

        /// <summary>
        /// Function that safely raises instrument properties change event.
        /// </summary>
        protected void FirePropertiesChanged()
        {
            // With no subscribers nothing is raised.
            if (null != this.PropertiesChanged)
            {
                this.PropertiesChanged(this, EventArgs.Empty);
            }
        }
    }
}
