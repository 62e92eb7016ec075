/*
 * Writes one scan into a memory-mapped file the way an instrument would: the scan-info text from
 * the first argument at offset 0, and a small centroid packet at ScanOffset. It then describes
 * both regions as chunks and reads them back through the parser and RawScan. Any error from either
 * step ends the run with exit code 1; otherwise it prints the scan's values and writes a raw file
 * at the path in the second argument.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.FileIO;
using Brimerel.Prometheus.IoWrapper;

namespace Brimerel.Prometheus.Example
{
    /// <summary>
    /// Stores a scan from shared memory in a raw file, as a program of the suite does.
    /// </summary>
    internal static class Program
    {
        /// <summary>Offset of the scan packet in the shared memory.</summary>
        private const int ScanOffset = 4096;

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Brimerel.Prometheus.Example <scan-info-file> <raw-file>");
                // Exit code 2 marks a usage error, 1 a bad scan or a failed raw file, and 0
                // success.
                return 2;
            }

            // the instrument's part: the scan info and a centroid packet with two peaks as the chunks of one scan
            byte[] scanInfo = ServiceCommand.Encoding.GetBytes(File.ReadAllText(args[0]));
            // The header takes 8 ints (32 bytes), so the segment's two floats start at +32 and the
            // peak count at +40.
            int[] header = { 1, 0, 5, 0, 0, 0, 0, 0 };
            float[] segment = { 100.0f, 1500.0f };
            float[] peaks = { 445.12f, 1000000.0f, 524.26f, 250000.0f };
            // The mapping is 8192 bytes, so scan info longer than 4096 bytes would run into the
            // packet.
            using (MemoryMappedFile instrument = new MemoryMappedFile(ScanOffset + 4096))
            {
                Marshal.Copy(scanInfo, 0, instrument.Address, scanInfo.Length);
                Marshal.Copy(header, 0, instrument.Address + ScanOffset, header.Length);
                Marshal.Copy(segment, 0, instrument.Address + ScanOffset + 32, segment.Length);
                // Peaks are stored as mass/intensity pairs, so 4 floats give a count of 2.
                Marshal.WriteInt32(instrument.Address + ScanOffset + 40, peaks.Length / 2);
                Marshal.Copy(peaks, 0, instrument.Address + ScanOffset + 44, peaks.Length);
                // The packet length is 4 × (8 + 2 + 1 + 4) = 60 bytes, where the 1 is the peak
                // count int.
                ScanEventChunk[] chunks =
                {
                    new ScanEventChunk(InstrumentDataPacket.IdpHeader, (IntPtr)scanInfo.Length, IntPtr.Zero),
                    new ScanEventChunk(InstrumentDataPacket.IdpScan, (IntPtr)(4 * (header.Length + segment.Length + 1 + peaks.Length)), (IntPtr)ScanOffset),
                };

                // the program's part: open the scan's memory by name, parse and check it, store it
                ScanInfo scan = new ScanInfo(instrument.Name, (IntPtr)instrument.Size, chunks);
                ScanInfoParser parser = new ScanInfoParser();
                IwScanEventBuilder scanEvent;
                IwScanStatistics scanIndex;
                ScanHelper helper;
                string error = parser.Scan(scan.SharedMemory, scan.Chunks.Header, out scanEvent, out scanIndex, out helper);
                RawScan rawScan = new RawScan(scan.SharedMemory, scan.Chunks.Scan);
                // Analyze runs only if the parser reported no error, so the first error found is
                // the one kept.
                error = error ?? rawScan.Analyze();
                if (error != null)
                {
                    Console.WriteLine("Bad scan: " + error);
                    // The shared memory is disposed on this early return as well as on the normal
                    // path.
                    scan.SharedMemory.Dispose();
                    return 1;
                }
                rawScan.FillInfo(scanIndex, scanEvent);
                scan.SharedMemory.Dispose();

                Console.WriteLine("Polarity:   " + scanEvent.Polarity);
                Console.WriteLine("MS order:   " + scanEvent.MSOrder);
                Console.WriteLine("Mass range: " + scanIndex.LowMass + " - " + scanIndex.HighMass);
                Console.WriteLine("TIC:        " + scanIndex.TIC);
                Console.WriteLine("Base peak:  " + scanIndex.BasePeakMass + " (" + scanIndex.BasePeakIntensity + ")");
                Console.WriteLine("Start time: " + scanIndex.StartTime + " min");

                RawFile raw = new RawFile(Path.GetFullPath(args[1]), false, parser, 0);
                // The name is read before Close and Dispose so it can still be printed afterwards.
                string fileName = raw.FileName;
                raw.SampleName = Path.GetFileNameWithoutExtension(args[0]);
                error = raw.Close();
                raw.Dispose();
                Console.WriteLine(error ?? "Raw file:   " + fileName);
                return error == null ? 0 : 1;
            }
        }
    }
}
