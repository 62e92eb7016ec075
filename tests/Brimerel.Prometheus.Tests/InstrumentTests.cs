/*
 * Covers instrument-side data: control tree handles and data equality, context menu items built
 * from type and value strings, and instrument properties read from "name[=value][ type=...]"
 * entries split by "; " into an instrument type and feature flags. It also covers the static
 * change event and singleton, experiment selection from text and the registry, naming of loaded
 * assemblies, and method validation by features and licences. Being in the "Registry" collection
 * keeps xUnit from running it in parallel with other tests in that collection, since it writes
 * machine registry keys and the static singleton.
 */
using System;
using System.IO;
using Brimerel.Exactive.Licensing;
using Brimerel.Prometheus.Client;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;
using Brimerel.Prometheus.Data;
using Microsoft.Win32;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    [Collection("Registry")]
    public class InstrumentTests
    {
        /// <summary>The method validation of a program of the suite, with the instrument and licences it knows.</summary>
        private class Validation : MethodValidationInstrumentProperties
        {
            /// <summary>
            /// Fills the instrument properties from a property string and sets the licence table,
            /// so IsValid can be called on a bare object.
            /// </summary>
            public Validation(string properties, LicenseDescriptionDictionary licenses)
            {
                InstrumentProperties = new InstrumentProperties(properties);
                Licenses = licenses;
            }
        }

        [Fact]
        public void ControlTreeHandlesAndData()
        {
            // Well-known handles print by name, other handles in hexadecimal.
            Assert.Equal("node[MethodValidation]", ControlTreeHandle.MethodValidation.ToString());
            Assert.Equal("node[0x1234]", new ControlTreeHandle(0x1234).ToString());
            Assert.True(ControlTreeHandle.Root.IsRoot);
            // == compares by value, so a handle built from the enum equals the static one.
            Assert.True(new ControlTreeHandle(WellKnownNode.TuneFile) == ControlTreeHandle.TuneFile);
            Assert.True(ControlTreeHandle.Version != null);
            // The operators accept null on either side; two nulls are not unequal.
            Assert.False((ControlTreeHandle)null != null);
            // Version equals handle 1, and CompareTo orders handles by that number, so Version
            // sorts before Properties and any handle sorts after null.
            Assert.True(ControlTreeHandle.Version.Equals(new ControlTreeHandle(1)));
            Assert.Equal(-1, ControlTreeHandle.Version.CompareTo(ControlTreeHandle.Properties));
            Assert.Equal(1, ControlTreeHandle.Version.CompareTo(null));
            Assert.Equal(0, ControlTreeHandle.Version.CompareTo(new ControlTreeHandle(1)));

            ControlTreeSubscriber subscriber = new ControlTreeSubscriber();
            // Equality and hash code take in the subscriber instance and the status. Another
            // subscriber object or another status makes the data unequal even with the same texts.
            ControlTreeData data = new ControlTreeData(subscriber, DataStatus.StatusOk, "5", "kV", "help");
            Assert.Equal(data, new ControlTreeData(subscriber, DataStatus.StatusOk, "5", "kV", "help"));
            Assert.Equal(data.GetHashCode(), new ControlTreeData(subscriber, DataStatus.StatusOk, "5", "kV", "help").GetHashCode());
            Assert.NotEqual(data, new ControlTreeData(new ControlTreeSubscriber(), DataStatus.StatusOk, "5", "kV", "help"));
            Assert.NotEqual(data, new ControlTreeData(subscriber, DataStatus.StatusWarning, "5", "kV", "help"));
        }

        [Fact]
        public void ContextItemsOfEachType()
        {
            ControlTreeContextItem item;
            // A name of "---" gives a separator whatever the other arguments are.
            Assert.True(ControlTreeContextItem.Create("---", null, null, null, out item));
            Assert.Equal(ControlTreeContextItem.ItemType.Separator, item.Type);
            // With empty type and value, help text gives a NoSelection item. A value without a
            // type is refused, and so is an empty name.
            Assert.True(ControlTreeContextItem.Create("Info", "", "", "help", out item));
            Assert.Equal(ControlTreeContextItem.ItemType.NoSelection, item.Type);
            Assert.False(ControlTreeContextItem.Create("Info", "", "value", "", out item));
            Assert.False(ControlTreeContextItem.Create("", "string", "", "", out item));

            string text;
            // Type "string" accepts any value, and asking such an item for an integer range throws
            // NotSupportedException.
            Assert.True(ControlTreeContextItem.Create("Name", "string", "abc", "", out item));
            item.GetStringSelection(out text);
            Assert.Equal("abc", text);
            Assert.Throws<NotSupportedException>(() => { long a, b, c; item.GetIntSelection(out a, out b, out c); });

            string[] list;
            // For a comma list, entries and value are trimmed, and the value must be one of the
            // entries.
            Assert.True(ControlTreeContextItem.Create("Mode", "Fast, Slow ,Off", " Slow", "", out item));
            item.GetListSelection(out list, out text);
            Assert.Equal(new[] { "Fast", "Slow", "Off" }, list);
            Assert.Equal("Slow", text);
            Assert.False(ControlTreeContextItem.Create("Mode", "Fast,Slow", "Off", "", out item));

            long min, max, value;
            // "min-max" of integers gives an integer range holding the value.
            Assert.True(ControlTreeContextItem.Create("Count", "1-10", "7", "", out item));
            item.GetIntSelection(out min, out max, out value);
            Assert.Equal(new[] { 1L, 10L, 7L }, new[] { min, max, value });
            // "-5--1" splits at the hyphen after the first number, giving -5 and -1, with -3
            // inside.
            Assert.True(ControlTreeContextItem.Create("Offset", "-5--1", "-3", "", out item));
            item.GetIntSelection(out min, out max, out value);
            Assert.Equal(new[] { -5L, -1L, -3L }, new[] { min, max, value });
            // Keeps the valid item, because item is an out argument and the next Create must
            // assign it even when it fails.
            ControlTreeContextItem count = item;
            // 11 lies outside 1 to 10, so the item is refused.
            Assert.False(ControlTreeContextItem.Create("Count", "1-10", "11", "", out item));
            Assert.Throws<NotSupportedException>(() => { string s; count.GetStringSelection(out s); });

            double low, high, number;
            // Bounds that are not integers give a floating point range.
            Assert.True(ControlTreeContextItem.Create("Width", "0.5-2.5", "1.5", "", out item));
            Assert.Equal(ControlTreeContextItem.ItemType.FloatRange, item.Type);
            item.GetFloatSelection(out low, out high, out number);
            Assert.Equal(new[] { 0.5, 2.5, 1.5 }, new[] { low, high, number });
            Assert.Throws<NotSupportedException>(() => { string[] l; string d; item.GetListSelection(out l, out d); });
            // 3 lies above 2.5. A type text that matches no form also leads to refusal here.
            Assert.False(ControlTreeContextItem.Create("Width", "0.5-2.5", "3", "", out item));
            Assert.False(ControlTreeContextItem.Create("Width", "anything", "3", "", out item));
        }

        /// <summary>
        /// Each row pairs a property string with the type it must be read as. Entries such as D20
        /// on the analyzer, the isolation or mass range type, HCD, Letterbox, SRIG or the source
        /// board type tell close types apart. AD entries without an analyzer give Family.
        /// </summary>
        [Theory]
        [InlineData("Analyzer Orbitrap", InstrumentType.Exactive)]
        [InlineData("Analyzer Orbitrap; SRIG", InstrumentType.ExactivePlus)]
        [InlineData("Analyzer Orbitrap; MassRange type=Native", InstrumentType.ExactiveNative)]
        [InlineData("Analyzer Orbitrap; Isolation; HCD", InstrumentType.QExactive)]
        [InlineData("Analyzer Orbitrap; Isolation type=SegmentedQuad", InstrumentType.QExactivePlus)]
        [InlineData("Analyzer Orbitrap=D20; Isolation", InstrumentType.QExactiveHf)]
        [InlineData("Analyzer Orbitrap=D20; Isolation; Letterbox", InstrumentType.QExactiveHfx)]
        [InlineData("Analyzer Orbitrap=D20; Isolation; HCD; SourceBoard type=HighRise", InstrumentType.QExactiveGC)]
        [InlineData("Analyzer Orbitrap=D20; Isolation; SourceBoard type=HighRise", InstrumentType.ExactiveGC)]
        [InlineData("Analyzer Orbitrap; Isolation; MassRange type=Ceres", InstrumentType.QExactiveFocus)]
        [InlineData("Analyzer Orbitrap; Isolation type=SegmentedQuad; MassRange type=UHMR", InstrumentType.QExactiveUhmr)]
        [InlineData("AD1; AD2", InstrumentType.Family)]
        public void InstrumentTypeFromProperties(string properties, InstrumentType type)
        {
            Assert.Equal(type, new InstrumentProperties(properties).InstrumentType);
        }

        [Fact]
        public void InstrumentPropertiesModelTheInstrument()
        {
            // The string ends with a nameless entry "=x" and an entry "a,b". ToString leaves both
            // out and the indexer finds no "a", so malformed entries are dropped.
            InstrumentProperties properties = new InstrumentProperties(
                "Analyzer Orbitrap=D20; Isolation type=SegmentedQuad; HCD type=DualGas; AD2; MassRange type=BioPharma; =x; a,b");
            // The HCD type DualGas sets HasHcdGas. AD2 alone gives AdMask 2, bit 1, and no first
            // AD.
            Assert.True(properties.HasD20);
            Assert.True(properties.HasHcdGas);
            Assert.True(properties.HasSegmentedQuadrupole);
            Assert.False(properties.HasFirstAd);
            Assert.Equal(2, properties.AdMask);
            Assert.Equal(InstrumentProperties.MassRangeType.BioPharma, properties.MassRange);
            Assert.Null(properties["a"]);
            Assert.Equal("Analyzer Orbitrap=D20; Isolation type=SegmentedQuad; HCD type=DualGas; AD2; MassRange type=BioPharma",
                properties.ToString());

            // Assigning InstrumentType rewrites the properties so they read back as that type,
            // both directly and after a round trip through ToString and the parser. Family is
            // skipped.
            foreach (InstrumentType type in Enum.GetValues(typeof(InstrumentType)))
            {
                if (type == InstrumentType.Family)
                    continue;
                properties.InstrumentType = type;
                Assert.Equal(type, properties.InstrumentType);
                Assert.Equal(type, new InstrumentProperties(properties.ToString()).InstrumentType);
            }
        }

        [Fact]
        public void ValueChangedOnlyForTheAssignedSingleton()
        {
            // ValueChanged is static, so the handler sees changes of any instance that raises it.
            int changes = 0;
            EventHandler handler = (sender, e) => ++changes;
            InstrumentProperties.ValueChanged += handler;
            try
            {
                InstrumentProperties properties = new InstrumentProperties("Analyzer Orbitrap");
                // Evaluating an instance that is not the singleton raises nothing.
                properties.Evaluate("Analyzer Orbitrap; SRIG");
                Assert.Equal(0, changes);
                // Assigning a new singleton raises the event once; assigning the same instance
                // again (two lines below) raises nothing.
                InstrumentProperties.Singleton = properties;
                Assert.Equal(1, changes);
                Assert.Same(properties, InstrumentProperties.Singleton);
                // Evaluating the instance that is the singleton raises the event.
                properties.Evaluate("Analyzer Orbitrap");
                Assert.Equal(2, changes);
                InstrumentProperties.Singleton = properties;
                Assert.Equal(2, changes);
            }
            finally
            {
                InstrumentProperties.ValueChanged -= handler;
                // Resetting to null leaves no singleton for other tests, which SingletonAssigned
                // then reports.
                InstrumentProperties.Singleton = null;
            }
            Assert.False(InstrumentProperties.SingletonAssigned);
        }

        [Fact]
        public void ExperimentSelectionFromTextAndRegistry()
        {
            Experiment.Selection selection;
            // Parsing ignores case. Unknown text fails and sets the selection to Standard.
            Assert.True(Experiment.TryParse("quantification", out selection));
            Assert.Equal(Experiment.Selection.Quantification, selection);
            Assert.False(Experiment.TryParse("Other", out selection));
            Assert.Equal(Experiment.Selection.Standard, selection);

            // A 64-bit process (IntPtr.Size 8) uses the Wow6432Node path, where the 32-bit
            // registry view keeps its keys.
            string keyName = Path.Combine(IntPtr.Size > 4 ? @"SOFTWARE\Wow6432Node\Brimerel Exactive" : @"SOFTWARE\Brimerel Exactive", "ME");
            // Without the key there is no selection, so the result is null.
            Assert.Null(Experiment.GetRegistrySelection());
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue("OpMode", "Quantification");
            }
            try
            {
                Assert.Equal(Experiment.Selection.Quantification, Experiment.GetRegistrySelection());
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
                {
                    // Once ExperimentSelection is present it decides over OpMode, turning the
                    // result from Quantification to Standard.
                    key.SetValue("ExperimentSelection", "Standard");
                }
                Assert.Equal(Experiment.Selection.Standard, Experiment.GetRegistrySelection());
                // CurrentSelection follows the registry value.
                Assert.Equal(Experiment.Selection.Standard, Experiment.CurrentSelection);
            }
            finally
            {
                // Deleting the key in finally keeps the null expectation above true for later
                // runs, even after a failure.
                Registry.LocalMachine.DeleteSubKeyTree(keyName);
            }
        }

        [Fact]
        public void ClassesNameTheAssemblies()
        {
            // For one test object the result holds exactly three entries joined by "; ". The test
            // assembly comes first as {full name, "location", ..., followed by the assembly of
            // Classes and the core library.
            string names = Classes.Names(new object[] { new InstrumentTests() });
            Assert.StartsWith("{" + typeof(InstrumentTests).Assembly.FullName + ", \"" + typeof(InstrumentTests).Assembly.Location + "\", \"", names);
            Assert.Contains("{" + typeof(Classes).Assembly.FullName, names);
            Assert.Contains("{" + typeof(object).Assembly.FullName, names);
            Assert.Equal(3, names.Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public void MethodValidationNeedsFeaturesAndLicences()
        {
            // The license table is null here, and still Letterbox, D20 and dynamic RT pass for
            // this string. An empty feature name counts as valid.
            Validation hf = new Validation("Analyzer Orbitrap=D20; Isolation; Letterbox", null);
            Assert.True(hf.IsValid(MethodValidationInstrumentProperties.DynamicRtName));
            Assert.True(hf.IsValid(MethodValidationInstrumentProperties.LetterboxName));
            Assert.True(hf.IsValid(MethodValidationInstrumentProperties.D20Name));
            Assert.True(hf.IsValid(""));
            // Features the properties do not name are invalid.
            Assert.False(hf.IsValid(MethodValidationInstrumentProperties.TrappingPressureControlName));
            Assert.False(hf.IsValid(MethodValidationInstrumentProperties.VariableDiaName));

            Validation plain = new Validation("Analyzer Orbitrap; Isolation", null);
            Assert.False(plain.IsValid(MethodValidationInstrumentProperties.DynamicRtName));
            Assert.False(plain.IsValid(MethodValidationInstrumentProperties.D20Name));
        }

        [Fact]
        public void LicenceCheckStaysInForce()
        {
            LicenseDescriptionDictionary expired = new LicenseDescriptionDictionary();
            // Licences dated one day back count as expired.
            expired[MethodValidationInstrumentProperties.ProteinModeName] = new LicenseDescription(DateTime.Now.AddDays(-1));
            expired[MethodValidationInstrumentProperties.EnhancedResolutionName] = new LicenseDescription(DateTime.Now.AddDays(-1));
            expired[MethodValidationInstrumentProperties.VariableDiaName] = new LicenseDescription(DateTime.Now.AddDays(-1));

            // the feature alone is not enough where a licence is needed
            Validation bioPharma = new Validation("Analyzer Orbitrap; Isolation type=SegmentedQuad; MassRange type=BioPharma; EnhancedResolution", expired);
            // With the features named but only expired licences, every one of them is refused.
            Assert.False(bioPharma.IsValid(MethodValidationInstrumentProperties.ProteinModeName));
            Assert.False(bioPharma.IsValid(MethodValidationInstrumentProperties.HighMassRangeName));
            Assert.False(bioPharma.IsValid(MethodValidationInstrumentProperties.EnhancedResolutionName));
            Assert.False(bioPharma.IsValid(MethodValidationInstrumentProperties.VariableDiaName));

            // An empty licence table refuses licensed features even on an instrument read as this
            // type.
            Validation uhmr = new Validation("Analyzer Orbitrap; Isolation type=SegmentedQuad; MassRange type=UHMR", new LicenseDescriptionDictionary());
            Assert.Equal(InstrumentType.QExactiveUhmr, uhmr.InstrumentProperties.InstrumentType);
            Assert.False(uhmr.IsValid(MethodValidationInstrumentProperties.EnhancedResolutionName));
            Assert.False(uhmr.IsValid(MethodValidationInstrumentProperties.ProteinModeName));
        }
    }
}
