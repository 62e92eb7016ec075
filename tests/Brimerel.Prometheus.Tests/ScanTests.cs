/*
 * Tests how instrument data is read out of shared memory. Place copies bytes into a mapping and
 * describes them as a ScanEventChunk. ScanInfoParser turns a key=value header chunk into a scan
 * event, scan statistics and helper values, and RawScan checks and measures a binary scan packet
 * built by Packet. DataHeaderParser is tested on a typed record layout read through a
 * DataProvider, and RawFile on what it writes when closed and on which continuation file it
 * reports. Parsing reports problems by returning message text, and null means success.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.FileIO;
using Brimerel.Prometheus.FileIO.DataHeader;
using Brimerel.Prometheus.IoWrapper;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// A complete, valid header. The error and rule tests derive their input by removing or
        /// replacing single lines in it.
        /// </summary>
        internal const string ScanInfoText =
            "Polarity=Positive\r\nMSOrder=MS2\r\nScanMode=Full\r\nScanData=Centroid\r\nMassAnalyzer=MassAnalyzerFTMS\r\n" +
            "ScanTypeIndex=65538\r\nScanWindowMass[0].low=100\r\nScanWindowMass[0].high=1500\r\n" +
            "PrecursorMass[0]=445.12\r\nCollisionEnergy[0]=27\r\nActivation[0]=HCD\r\n" +
            "FirstPrecursorMass[0]=440\r\nLastPrecursorMass[0]=450\r\nMassCalibrator[0]=1.5\r\nName=target\r\n" +
            "BasePeakIntensity=1e6\r\nBasePeakMass=445.12\r\nTIC=5e7\r\nStartTime=1.25\r\nCycleNumber=3\r\n" +
            "Scan=12\r\nMicroscans=2\r\nInjectTime=50.5\r\n";

        /// <summary>Puts the bytes into the memory at offset, as the instrument does, and describes them as a chunk.</summary>
        internal static ScanEventChunk Place(MemoryMappedFile shm, int offset, byte[] bytes, InstrumentDataPacket type)
        {
            // The bytes go in relative to the mapping's base address. The chunk carries only
            // length and offset, so a reader can find them through a different view of the same
            // memory, as the read-only test does.
            Marshal.Copy(bytes, 0, shm.Address + offset, bytes.Length);
            return new ScanEventChunk(type, (IntPtr)bytes.Length, (IntPtr)offset);
        }

        /// <summary>A raw scan packet: header, segments, centroids, debug words.</summary>
        internal static byte[] Packet(int segments, int centroidWords, int peaks, int debugWords, int extraBytes)
        {
            // Eight 32-bit header words, 32 bytes: word 0 is the segment count, word 2 the
            // centroid word count and word 7, at byte 28, the debug word count. Then follow two
            // floats per segment, the centroid words (the peak count first, then floats) and the
            // debug words. Example: Packet(1, 5, 2, 3, 0) is 32 + 8 + 20 + 12 = 72 bytes.
            int[] header = { segments, 0, centroidWords, 0, 0, 0, 0, debugWords };
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            foreach (int word in header)
                writer.Write(word);
            for (int segment = 0; segment < segments; segment++)
            {
                writer.Write(150.0f);
                writer.Write(2000.0f);
            }
            // With no centroid words the peak count is not written at all, so the peaks argument
            // is then ignored.
            if (centroidWords > 0)
                writer.Write(peaks);
            for (int word = 1; word < centroidWords; word++)
                writer.Write(word * 100.0f);
            for (int word = 0; word < debugWords; word++)
                writer.Write(-1);
            // Trailing bytes let a test make the length disagree with what the header accounts
            // for.
            writer.Write(new byte[extraBytes]);
            return stream.ToArray();
        }

        private static string ParseScanInfo(string text, out IwScanEventBuilder scanEvent, out IwScanStatistics scanIndex, out ScanHelper helper)
        {
            // The mapping is disposed before the caller's assertions run, so the parsed results
            // are read after it is gone.
            using (MemoryMappedFile shm = new MemoryMappedFile(4096))
            {
                // The header sits at offset 128 rather than 0, so parsing has to honour the chunk
                // offset.
                ScanEventChunk chunk = Place(shm, 128, ServiceCommand.Encoding.GetBytes(text), InstrumentDataPacket.IdpHeader);
                return new ScanInfoParser().Scan(shm, chunk, out scanEvent, out scanIndex, out helper);
            }
        }

        [Fact]
        public void ScanInfoInSharedMemoryDescribesTheScan()
        {
            IwScanEventBuilder scanEvent;
            IwScanStatistics scanIndex;
            ScanHelper helper;
            Assert.Null(ParseScanInfo(ScanInfoText, out scanEvent, out scanIndex, out helper));

            Assert.Equal(PolarityType.PolarityPositive, scanEvent.Polarity);
            Assert.Equal(MSOrderType.Ms2, scanEvent.MSOrder);
            Assert.Equal(ScanModeType.Full, scanEvent.ScanMode);
            Assert.Equal(MassAnalyzerType.MassAnalyzerFtms, scanEvent.MassAnalyzer);
            Assert.Equal(EventAccurateMass.Off, scanEvent.AccurateMass);
            // ScanTypeIndex is not copied into the event, which keeps -1. Instead 65538, which is
            // 0x10002, becomes segment 0 and event 1 in the statistics below.
            Assert.Equal(-1, scanEvent.ScanTypeIndex);
            Assert.Equal("target", scanEvent.Name);
            Assert.Equal(new[] { 1.5 }, scanEvent.MassCalibrators);
            IwRange range = scanEvent.MassRanges.Single();
            Assert.Equal(100.0, range.Low);
            Assert.Equal(1500.0, range.High);

            IwMsReaction reaction = scanEvent.MsStages.Single().Reactions.Single();
            Assert.Equal(445.12, reaction.PrecursorMass);
            Assert.Equal(27.0, reaction.CollisionEnergy);
            Assert.True(reaction.CollisionEnergyValid);
            Assert.Equal(ActivationType.Hcd, reaction.ActivationType);
            Assert.True(reaction.PrecursorRangeIsValid);
            Assert.Equal(440.0, reaction.FirstPrecursorMass);
            Assert.Equal(450.0, reaction.LastPrecursorMass);

            Assert.Equal(5e7, scanIndex.TIC);
            Assert.Equal(1e6, scanIndex.BasePeakIntensity);
            Assert.Equal(445.12, scanIndex.BasePeakMass);
            Assert.Equal(1.25, scanIndex.StartTime);
            Assert.Equal(0, scanIndex.SegmentNumber);
            Assert.Equal(1, scanIndex.ScanEventNumber);
            Assert.Equal(3, scanIndex.CycleNumber);
            // The Scan value goes to helper.Scan, while the statistics' ScanNumber stays -1.
            Assert.Equal(-1, scanIndex.ScanNumber);

            Assert.Equal(12, helper.Scan);
            Assert.Equal(2, helper.Microscans);
            Assert.Equal(50.5, helper.InjectTime);
        }

        [Fact]
        public void ScanInfoRulesForReactionsAndIndex()
        {
            IwScanEventBuilder scanEvent;
            IwScanStatistics scanIndex;
            ScanHelper helper;
            // 196612 is 0x30004 and yields segment 2, event 3: each 16-bit half minus one, just as
            // 0x10002 gave 0 and 1. Removing the collision energy marks it invalid. A last
            // precursor mass of 430, below the first of 440, makes the precursor range invalid.
            string text = ScanInfoText.Replace("CollisionEnergy[0]=27\r\n", "").Replace("LastPrecursorMass[0]=450", "LastPrecursorMass[0]=430")
                .Replace("ScanTypeIndex=65538", "ScanTypeIndex=196612");
            Assert.Null(ParseScanInfo(text, out scanEvent, out scanIndex, out helper));
            IwMsReaction reaction = scanEvent.MsStages.Single().Reactions.Single();
            Assert.False(reaction.CollisionEnergyValid);
            Assert.False(reaction.PrecursorRangeIsValid);
            Assert.Equal(2, scanIndex.SegmentNumber);
            Assert.Equal(3, scanIndex.ScanEventNumber);

            // With only the analyzer and the four mandatory values, one MS stage exists but holds
            // no reaction. The missing ScanTypeIndex leaves segment and event at -1.
            Assert.Null(ParseScanInfo("MassAnalyzer=MassAnalyzerFTMS\r\nBasePeakIntensity=1\r\nBasePeakMass=2\r\nTIC=3\r\nStartTime=4",
                out scanEvent, out scanIndex, out helper));
            Assert.Empty(scanEvent.MsStages.Single().Reactions);
            Assert.Equal(-1, scanIndex.SegmentNumber);
            Assert.Equal(-1, scanIndex.ScanEventNumber);
        }

        /// <summary>
        /// Errors come back as message text. An unknown enum value names both key and value, a
        /// non-FTMS analyzer is rejected outright, and dropping any one mandatory key lists all
        /// four.
        /// </summary>
        [Theory]
        [InlineData("Polarity=Positive", "Polarity=Sideways", "Polarity: The value \"Sideways\" is unknown in this context.")]
        [InlineData("MassAnalyzer=MassAnalyzerFTMS", "MassAnalyzer=MassAnalyzerITMS", "The instrument claims not to be an FTMS.")]
        [InlineData("TIC=5e7\r\n", "", "The values BasePeakIntensity, BasePeakMass, TIC, StartTime are mandatory.")]
        public void ScanInfoErrors(string replaced, string replacement, string error)
        {
            IwScanEventBuilder scanEvent;
            IwScanStatistics scanIndex;
            ScanHelper helper;
            Assert.Equal(error, ParseScanInfo(ScanInfoText.Replace(replaced, replacement), out scanEvent, out scanIndex, out helper));
        }

        [Fact]
        public void DataRecordLayoutGivesTypedValues()
        {
            DataItemBunch bunch;
            // Sizes in bytes: 1 for each boolean style, 4 for int32, and 8 each for double and
            // scientific whatever the bracket number. char[8] takes 8 and unicode[4] takes 8 at
            // two bytes per character, so 3 + 4 + 8 + 8 + 8 + 8 = 39. The line none adds no item,
            // which leaves 8 names.
            DataHeaderParser.Scan("YesNo Ready\r\nOnOff Pump\r\nTrueFalse Valid\r\nint32 Count\r\ndouble[2] Voltage\r\n" +
                "scientific[3] Pressure\r\nchar[8] Label\r\nunicode[4] Mode\r\nnone\r\n", out bunch);
            Assert.Equal(39, bunch.Size);
            Assert.Equal(8, bunch.ItemNames.Count);

            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(new byte[] { 1, 0, 1 });
            writer.Write(42);
            writer.Write(12.5);
            writer.Write(1.5e-7);
            // The text fields are padded with zero characters, which the formatted values below no
            // longer contain.
            writer.Write(Encoding.ASCII.GetBytes("abc\0\0\0\0\0"));
            writer.Write(Encoding.Unicode.GetBytes("On\0\0"));
            byte[] record = stream.ToArray();

            GCHandle pinned = GCHandle.Alloc(record, GCHandleType.Pinned);
            try
            {
                using (DataProvider provider = new DataProvider(new DataProvider(pinned.AddrOfPinnedObject(), record.Length)))
                {
                    string[] expected = { "Ready", "Yes", "Pump", "Off", "Valid", "True", "Count", "42", "Voltage", "12.50",
                                          "Pressure", "1.500e-007", "Label", "abc", "Mode", "On" };
                    for (int index = 0; index < expected.Length; index += 2)
                    {
                        string value;
                        Assert.True(bunch.TryGetValue(expected[index], provider, out value));
                        Assert.Equal(expected[index + 1], value);
                    }
                    object raw;
                    Assert.True(bunch.TryGetRawValue("Count", provider, out raw));
                    // Raw values keep their field type: int for int32, byte for OnOff, double for
                    // scientific.
                    Assert.Equal(42, raw);
                    Assert.True(bunch.TryGetRawValue("Pump", provider, out raw));
                    Assert.Equal((byte)0, raw);
                    Assert.True(bunch.TryGetRawValue("Pressure", provider, out raw));
                    Assert.Equal(1.5e-7, raw);

                    string text;
                    Assert.False(bunch.TryGetValue("Unknown", provider, out text));
                    // A provider argument that is not a DataProvider gives false.
                    Assert.False(bunch.TryGetRawValue("Count", "no provider", out raw));
                    // A 38-byte view is one byte short of the 39-byte layout, so reading gives
                    // false and leaves the out value null.
                    Assert.False(bunch.TryGetValue("Count", new DataProvider(provider.Buffer, 38), out text));
                    Assert.Null(text);
                }
            }
            finally
            {
                pinned.Free();
            }

            // One unknown type such as float, or a count that is not a number, makes Scan return
            // no layout at all, even when earlier lines were valid.
            DataHeaderParser.Scan("int32 Count\r\nfloat[2] Voltage", out bunch);
            Assert.Null(bunch);
            DataHeaderParser.Scan("double[x] Voltage", out bunch);
            Assert.Null(bunch);
        }

        [Fact]
        public void RawScanPacketIsCheckedAndDescribed()
        {
            // The 32-byte header plus the one 8-byte segment puts centroids at 40. Five centroid
            // words, 20 bytes, put the debug section at 60.
            byte[] packet = Packet(1, 5, 2, 3, 0);
            using (MemoryMappedFile shm = new MemoryMappedFile(4096))
            {
                ScanEventChunk chunk = Place(shm, 256, packet, InstrumentDataPacket.IdpScan);
                RawScan scan = new RawScan(shm, chunk);
                Assert.Null(scan.Analyze());
                Assert.Equal(shm.Address + 256, scan.BaseAddress);
                Assert.Equal(scan.BaseAddress + 40, scan.CentroidSection);
                Assert.Equal(scan.BaseAddress + 60, scan.DebugSection);
                Assert.Equal(2, Marshal.ReadInt32(scan.CentroidSection));

                IwScanStatistics index = ScanInfoParser.GetNewIndex();
                IwScanEventBuilder scanEvent = ScanInfoParser.GetNewEvent();
                // FillInfo copies the segment's low and high mass into the statistics and the
                // event's mass range, and marks the event as centroid data.
                scan.FillInfo(index, scanEvent);
                Assert.Equal(150.0, index.LowMass);
                Assert.Equal(2000.0, index.HighMass);
                Assert.Equal(20, index.PacketType);
                Assert.Equal(ScanDataType.Centroid, scanEvent.ScanData);
                Assert.Equal(2000.0, scanEvent.MassRanges.Single().High);
                // A second FillInfo on the same event must not add another mass range.
                scan.FillInfo(index, scanEvent);
                Assert.Equal(1, scanEvent.MassRangeCount);

                // Chopping removes the 3 debug words, 12 bytes, from the size and clears the debug
                // count in header word 7 at byte 28.
                scan.ChopOffDebugInfo();
                Assert.Equal(packet.Length - 12, scan.IntSize);
                Assert.Equal(0, Marshal.ReadInt32(scan.BaseAddress, 28));
            }
        }

        [Fact]
        public void RawScanKeepsDebugWordsOnAReadOnlyMapping()
        {
            // The instrument writes through a read-write mapping, while the scan reads through a
            // read-only mapping of the same name.
            string name = SharedMemoryTests.UniqueName();
            byte[] packet = Packet(1, 3, 1, 2, 0);
            using (MemoryMappedFile instrument = new MemoryMappedFile(name, 4096))
            using (MemoryMappedFile shm = new MemoryMappedFile(name, MemoryMappedFile.PagingMode.ReadOnly))
            {
                ScanEventChunk chunk = Place(instrument, 0, packet, InstrumentDataPacket.IdpScan);
                RawScan scan = new RawScan(shm, chunk);
                Assert.Null(scan.Analyze());
                // Through a read-only view chopping changes nothing: the size and the debug count
                // of 2 both stay.
                scan.ChopOffDebugInfo();
                Assert.Equal(packet.Length, scan.IntSize);
                Assert.Equal(2, Marshal.ReadInt32(scan.BaseAddress, 28));
            }
        }

        [Theory]
        [InlineData(1, 5, 2, 0, -12, "Data packet from instrument smaller than header")]
        [InlineData(2, 5, 2, 0, 0, "Data packet from instrument doesn't contain a single segment")]
        [InlineData(1, 5, 2, 0, 4, "Data packet from instrument has an inconsistent length to its header")]
        [InlineData(1, 1, 0, 0, 0, "Non-empty, but clear centroid section detected")]
        [InlineData(1, 5, 3, 0, 0, "Number of claimed centroids doesn't match size of centroid section")]
        public void MalformedRawScanGivesItsReason(int segments, int centroidWords, int peaks, int debugWords, int extraBytes, string reason)
        {
            // A negative extraBytes cuts the packet to 32 + extraBytes bytes, so -12 leaves 20,
            // less than the 32-byte header. The other cases are a second segment, 4 bytes beyond
            // the header's total, and a single centroid word holding a zero peak count. The last
            // is 3 peaks in 5 words, where 1 + 2 × 2 = 5 words fit exactly 2 peaks.
            byte[] packet = Packet(segments, centroidWords, peaks, debugWords, Math.Max(extraBytes, 0));
            if (extraBytes < 0)
                Array.Resize(ref packet, 32 + extraBytes);
            using (MemoryMappedFile shm = new MemoryMappedFile(4096))
            {
                Assert.Equal(reason, new RawScan(shm, Place(shm, 0, packet, InstrumentDataPacket.IdpScan)).Analyze());
            }
        }

        [Fact]
        public void RawFileKeepsSampleAndMethod()
        {
            // A folder with a GUID name keeps runs apart and is deleted with all its content in
            // the finally block.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string method = Path.Combine(folder, "method.meth");
                File.WriteAllText(method, "method content");
                // The second constructor argument shows up as OpenedByTune.
                RawFile raw = new RawFile(Path.Combine(folder, "run.raw"), true, new ScanInfoParser(), 3);
                Assert.True(raw.OpenedByTune);
                raw.SampleName = "sample A";
                raw.Comment = "comment B";
                // After Close no temp_*.meth file is left in the folder and the method file still
                // exists. Its content and the name and label given here appear in the written
                // file.
                raw.SetMethodName(method, folder, "Registry7", "Bench");
                VirtualMs ms = raw.GetMs();
                VirtualAnalogMS analog = raw.GetAnalogMS();
                // GetMs and GetAnalogMS hand out the same object until Close, and new ones
                // afterwards.
                Assert.Same(ms, raw.GetMs());
                Assert.Same(analog, raw.GetAnalogMS());
                Assert.True(raw.RefreshViewOfFile());
                Assert.True(raw.Save(true));

                // Close returns null on success and clears FileName. Save and RefreshViewOfFile
                // then return false.
                Assert.Null(raw.Close());
                Assert.Empty(Directory.GetFiles(folder, "temp_*.meth"));
                Assert.True(File.Exists(method));
                Assert.Null(raw.FileName);
                Assert.NotSame(ms, raw.GetMs());
                Assert.NotSame(analog, raw.GetAnalogMS());
                Assert.False(raw.Save(false));
                Assert.False(raw.RefreshViewOfFile());
                raw.Dispose();
                Assert.True(raw.Disposed);

                // The written file is checked by text search for the sample name, the comment, the
                // method path, the method heading and the method file's content.
                string written = File.ReadAllText(Path.Combine(folder, "run.raw"));
                Assert.Contains("SampleName=sample A", written);
                Assert.Contains("Comment=comment B", written);
                Assert.Contains("InstrumentMethodFile=" + method, written);
                Assert.Contains("Method Registry7 (Bench):", written);
                Assert.Contains("method content", written);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TrueFileNameIsTheYoungestContinuedFile()
        {
            // Null, the empty string and a file that does not exist all give null.
            Assert.Null(RawFile.TrueFileNameOf(null));
            Assert.Null(RawFile.TrueFileNameOf(""));
            Assert.Null(RawFile.TrueFileNameOf("run.raw"));

            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string first = Path.Combine(folder, "run.raw");
                Assert.Null(RawFile.TrueFileNameOf(first));
                File.WriteAllText(first, "1");
                Assert.Equal(first, RawFile.TrueFileNameOf(first));

                // A continuation is the base name with a _NNN suffix. other_002.raw is written
                // last but has another stem and is ignored. The base file is made ten seconds
                // older, so run_001.raw is the youngest candidate.
                string next = Path.Combine(folder, "run_001.raw");
                File.WriteAllText(next, "2");
                File.WriteAllText(Path.Combine(folder, "other_002.raw"), "3");
                File.SetLastWriteTime(first, DateTime.Now.AddSeconds(-10));
                Assert.Equal(next, RawFile.TrueFileNameOf(first));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
