/*
 * Checks the text parsers for the raw-file header and the analog traces. Scan takes "name = value"
 * lines ended by CRLF, fills typed properties, and returns null on success or an error text naming
 * the offending setting.
 */
using Brimerel.Prometheus.FileIO;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    public class FileHeaderTests
    {
        /// <summary>
        /// Holds every mandatory setting, so any error in the tests below comes from the line they
        /// change or append.
        /// </summary>
        private const string Header =
            "RawFileName = C:\\Data\\run1.raw\r\nMethodFileName = C:\\Methods\\m.meth\r\n" +
            "SoftwareRevision = 2.9\r\nHardwareRevision = 1.0\r\nSerialNumber = Exactive Series slot #1\r\n" +
            "InstrumentName = Orbi 1\r\nInstrumentModel = Q Exactive\r\nSampleName = sample A\r\nComment = tech\r\n" +
            "ExpectedRuntime = 12.5\r\nSegEventCount = 1,3\r\n";

        [Fact]
        public void RawFileHeaderGivesItsValues()
        {
            RawFileHeaderParser parser = new RawFileHeaderParser();
            Assert.Null(parser.Scan(Header));
            Assert.Equal("C:\\Data\\run1.raw", parser.RawFileName);
            Assert.Equal("Exactive Series slot #1", parser.SerialNumber);
            Assert.Equal("Q Exactive", parser.InstrumentModel);
            Assert.Equal(12.5, parser.ExpectedRuntime);
            // The header has no half peak width, so 0.5 is the value the parser supplies by
            // itself.
            Assert.Equal(0.5, parser.HalfPeakWidth);
            Assert.Equal(new[] { 1, 3 }, parser.SegmentEventCount);
            Assert.Equal("Orbi 1", parser.InstrumentName);
            parser.InstrumentName = "Mine";
            Assert.Equal("Mine", parser.InstrumentName);
            // Scanning again replaces the value set by hand with the header's value.
            Assert.Null(parser.Scan(Header));
            Assert.Equal("Orbi 1", parser.InstrumentName);
        }

        [Theory]
        [InlineData("Unknown = 1\r\n", "Unknown setting name \"Unknown\"")]
        [InlineData("ExpectedRuntime\r\n", "Malformed setting \"ExpectedRuntime\"")]
        [InlineData("ExpectedRuntime = soon\r\n", "ExpectedRuntime: The value \"soon\" is not a floating point number.")]
        public void RawFileHeaderErrorsNameTheirLine(string line, string error)
        {
            Assert.Equal(error, new RawFileHeaderParser().Scan(Header + line));
        }

        [Theory]
        [InlineData("SoftwareRevision")]
        [InlineData("SerialNumber")]
        [InlineData("InstrumentName")]
        public void RawFileHeaderWithoutMandatoryFieldIsRefused(string name)
        {
            // Removes the whole line of the named setting, CRLF included, so the rest of the
            // header stays well formed.
            string header = System.Text.RegularExpressions.Regex.Replace(Header, name + " = [^\r]*\r\n", "");
            Assert.Equal("No \"" + name + "\" was found in the instrument data initialization packet.",
                new RawFileHeaderParser().Scan(header));
        }

        [Fact]
        public void SegmentEventCountIsEmptyWhenNotPositive()
        {
            RawFileHeaderParser parser = new RawFileHeaderParser();
            // With a zero among the counts the whole array comes out empty, not just without the
            // zero.
            Assert.Null(parser.Scan(Header.Replace("1,3", "1,0")));
            Assert.Empty(parser.SegmentEventCount);
        }

        [Fact]
        public void AnalogTracesGiveAssignedValuesOnly()
        {
            AnalogTracesParser parser = new AnalogTracesParser();
            Assert.Null(parser.Scan("t = 1.25\r\ny2 = 300\r\n"));
            Assert.Equal(1.25, parser.Time);
            // A line "yN" fills Intensities at index N-1, so y2 lands in slot 1. Unassigned slots
            // stay null.
            Assert.Null(parser.Intensities[0]);
            Assert.Equal(300.0, parser.Intensities[1]);
            Assert.Null(parser.Intensities[2]);

            Assert.Equal("y1: The value \"x\" is not a floating point number.", parser.Scan("y1 = x"));
            // A failed scan leaves Time null, so nothing from the earlier successful scan
            // survives.
            Assert.Null(parser.Time);
        }
    }
}
