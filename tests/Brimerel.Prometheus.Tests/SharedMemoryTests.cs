/*
 * Tests MemoryMappedFile, the wrapper over named shared memory. It covers creating and opening by
 * name, mapping extra views, write-copy and file-backed mappings, and the user count that decides
 * when the memory goes away. The last test covers ScanInfo, which opens a scan's memory by name
 * and sorts its chunks by packet type. Failures surface as MemoryMappedFileException carrying a
 * system code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.InstrumentData;
using Brimerel.Prometheus.Data.SharedMemory;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    public class SharedMemoryTests
    {
        internal static string UniqueName()
        {
            // Local\ keeps the name in the session namespace. The process id and a GUID keep names
            // apart between tests and between concurrent runs.
            return "Local\\Test-" + System.Diagnostics.Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void NamedMemoryIsOpenedByNameAndReadBack()
        {
            string name = UniqueName();
            using (MemoryMappedFile created = new MemoryMappedFile(name, 8192))
            {
                // The value is written one page in, at offset 4096, so both the read-only view and
                // the separate slice must reach past the first page.
                Marshal.WriteInt32(created.Address, 4096, 0x12345678);
                using (MemoryMappedFile opened = new MemoryMappedFile(name, MemoryMappedFile.PagingMode.ReadOnly))
                {
                    Assert.Equal(0x12345678, Marshal.ReadInt32(opened.Address, 4096));
                    // Map takes an offset, a length and a paging mode, and returns a new view that
                    // is released with Unmap.
                    IntPtr slice = opened.Map(4096, (IntPtr)4096, MemoryMappedFile.PagingMode.ReadOnly);
                    Assert.Equal(0x12345678, Marshal.ReadInt32(slice));
                    opened.Unmap(slice);
                }
                // Creating a name that already exists throws with system code 183.
                MemoryMappedFileException twice = Assert.Throws<MemoryMappedFileException>(() => new MemoryMappedFile(name, 8192));
                Assert.Equal(183, twice.SystemCode);
                using (MemoryMappedFile next = new MemoryMappedFile(UniqueName(), 4096))
                {
                    // Collection and finalizers run while next is still in use, and the write
                    // afterwards shows its mapping survived them.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Marshal.WriteInt32(next.Address, 1);
                }
            }
            // Once every instance for the name is disposed the name no longer exists, and opening
            // it throws with code 2.
            MemoryMappedFileException gone = Assert.Throws<MemoryMappedFileException>(
                () => new MemoryMappedFile(name, MemoryMappedFile.PagingMode.ReadWrite));
            Assert.Equal(2, gone.SystemCode);
        }

        [Fact]
        public void WriteCopyViewDoesNotChangeTheMemory()
        {
            string name = UniqueName();
            using (MemoryMappedFile created = new MemoryMappedFile(name, 4096))
            using (MemoryMappedFile copy = new MemoryMappedFile(name, MemoryMappedFile.PagingMode.WriteCopy))
            {
                Marshal.WriteInt32(created.Address, 1);
                // Write-copy gives the second view private pages, so each view reads back only its
                // own write.
                Marshal.WriteInt32(copy.Address, 2);
                Assert.Equal(1, Marshal.ReadInt32(created.Address));
                Assert.Equal(2, Marshal.ReadInt32(copy.Address));
            }
        }

        [Fact]
        public void RandomlyNamedAndFileBackedMemory()
        {
            using (MemoryMappedFile first = new MemoryMappedFile(4096))
            using (MemoryMappedFile second = new MemoryMappedFile(4096))
            {
                // The size-only constructor chooses a different name for each instance.
                Assert.NotEqual(first.Name, second.Name);
                Assert.Equal(4096, first.Size);
            }

            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Encoding.ASCII.GetBytes("file content"));
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
                using (MemoryMappedFile mapped = new MemoryMappedFile(null, stream, MemoryMappedFile.PagingMode.ReadWrite))
                {
                    Assert.Equal("file content", Marshal.PtrToStringAnsi(mapped.Address, 12));
                    Marshal.WriteByte(mapped.Address, (byte)'F');
                }
                Assert.Equal("File content", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UsersKeepTheMemoryUntilTheLastDecrement()
        {
            string name = UniqueName();
            MemoryMappedFile shm = new MemoryMappedFile(name, 4096);
            // The creating instance counts as one user. After an extra increment and decrement the
            // name still opens, and the next decrement removes it.
            shm.IncrementUsers();
            shm.DecrementUsers();
            new MemoryMappedFile(name, MemoryMappedFile.PagingMode.ReadOnly).Dispose();
            shm.DecrementUsers();
            Assert.Throws<MemoryMappedFileException>(() => new MemoryMappedFile(name, MemoryMappedFile.PagingMode.ReadOnly));
            // Dispose still works after the count reached zero, but IncrementUsers then throws
            // ObjectDisposedException.
            shm.Dispose();
            Assert.True(shm.Disposed);
            Assert.Throws<ObjectDisposedException>(() => shm.IncrementUsers());
        }

        [Fact]
        public void ScanInfoOpensTheChunksOfAScan()
        {
            string name = UniqueName();
            byte[] text = ServiceCommand.Encoding.GetBytes("Polarity=Positive");
            using (MemoryMappedFile instrument = new MemoryMappedFile(name, 4096))
            {
                Marshal.Copy(text, 0, instrument.Address + 64, text.Length);
                ScanEventChunk[] chunks =
                {
                    new ScanEventChunk(InstrumentDataPacket.IdpHeader, (IntPtr)text.Length, (IntPtr)64),
                    new ScanEventChunk(InstrumentDataPacket.IdpScan, (IntPtr)32, (IntPtr)1024),
                };
                // ScanInfo opens the named memory itself and keeps chunks by type. A type with no
                // chunk, such as TuneData here, reads as null.
                ScanInfo info = new ScanInfo(name, (IntPtr)4096, chunks);
                Assert.True(info.HasHeader);
                Assert.False(info.HasErrorLog);
                Assert.Equal(1024, (long)info.Chunks.Scan.DataOffset);
                Assert.Equal("Polarity=Positive", info.Chunks.Header.ContentAsString(info.SharedMemory));
                Assert.Null(info.Chunks.TuneData.ContentAsString(info.SharedMemory));
                // The mapping opened by ScanInfo is disposed by the caller.
                info.SharedMemory.Dispose();
            }
        }
    }
}
