/*
 * Detects whether a file is the same file and whether it has changed. ExtendedFileInfo records a
 * path's full name and UTC last-write time through FileInfo, then tries to fetch volume serial
 * number and file index through the Win32 GetFileInformationByHandle via FileInformation.From.
 * Equals compares by that identity when both objects have it, and otherwise falls back to a
 * case-insensitive path plus the write time. FileInformation matches the layout that call fills in
 * and joins its split 32-bit halves into sizes, indices and DateTimes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using Brimerel.Prometheus.Cmd;

namespace Brimerel.Prometheus.IO {
    public class ExtendedFileInfo {
        /// <summary>
        /// FileInfo reports this date for a path that does not exist.
        /// </summary>
        private static readonly DateTime MissingFileDate = new DateTime(1601, 1, 1, 0, 0, 0);
        private FileInformation m_info;
        private bool m_infoValid;
        private bool m_valid;
        private DateTime m_lastWriteTime;
        private string m_fullName;

        /// <summary>
        /// Never throws. Valid is set only if FileInfo works and the file exists. ValidInfo
        /// additionally requires FileInformation.From to succeed, and in that case the handle-based
        /// write time replaces the FileInfo one.
        /// </summary>
        public ExtendedFileInfo( string name ) {
            m_fullName = name;
            try {
                m_fullName = Path.GetFullPath(name);
            } catch {
            }
            try {
                System.IO.FileInfo fi = new System.IO.FileInfo(name);
                // A missing file leaves Valid false and LastWriteTime at default(DateTime).
                if( fi.LastAccessTimeUtc == MissingFileDate ) return;
                m_lastWriteTime = fi.LastWriteTimeUtc;
                m_fullName = fi.FullName;
            } catch {
                return;
            }
            m_valid = true;
            try {
                // From reports failure by returning an exception object, not by throwing it. Null
                // means m_info was filled.
                if( null == FileInformation.From(m_fullName, out m_info) ) {
                    // LastWrite comes from DateTime.FromFileTime, which gives local time, so it is
                    // converted back to UTC.
                    m_lastWriteTime = m_info.LastWrite.ToUniversalTime();
                    m_infoValid = true;
                }
            } catch {
            }
        }

        public string FullName {
            get {
                return m_fullName;
            }
        }

        public bool Valid {
            get {
                return m_valid;
            }
        }

        public bool ValidInfo {
            get {
                return m_valid && m_infoValid;
            }
        }

        public FileInformation Info {
            get {
                return m_info;
            }
        }

        public DateTime LastWriteTime {
            get {
                return m_lastWriteTime;
            }
        }

        /// <summary>
        /// If both objects have handle information, they are equal only for the same volume, file
        /// index and write time, even when the names differ. Otherwise the full names must match
        /// case-insensitively. Two existing files must then share a write time, one existing and
        /// one missing are never equal, and two missing files with the same name are equal.
        /// </summary>
        public override bool Equals( object obj ) {
            ExtendedFileInfo efi = obj as ExtendedFileInfo;
            if( efi == null ) return false;
            if( ValidInfo && efi.ValidInfo ) {
                if( m_info.VolumeSerialNumber != efi.m_info.VolumeSerialNumber ) {
                    return false;
                }
                if( m_info.FileIndex != efi.m_info.FileIndex ) {
                    return false;
                }
                return m_info.LastWrite == efi.m_info.LastWrite;
            }
            if( !m_fullName.Equals(efi.m_fullName, StringComparison.InvariantCultureIgnoreCase) ) {
                return false;
            }
            if( Valid && efi.Valid ) {
                return m_lastWriteTime == efi.m_lastWriteTime;
            }
            if( Valid || efi.Valid ) return false;
            return true;
        }

        /// <summary>
        /// Every branch of Equals that returns true requires matching write times, directly or
        /// through LastWrite, so equal objects always hash alike.
        /// </summary>
        public override int GetHashCode() {
            return m_lastWriteTime.GetHashCode();
        }
    }

    /// <summary>
    /// Field order and sizes follow the Win32 BY_HANDLE_FILE_INFORMATION structure, which
    /// GetFileInformationByHandle fills in place through the ref parameter.
    /// </summary>
    public struct FileInformation {
        public FileAttributes FileAttributes;
        public FILETIME CreationTime;
        public FILETIME LastAccessTime;
        public FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW( string name,
                                                  UInt32 desiredAccess,
                                                  UInt32 shareMode,
                                                  IntPtr security,
                                                  UInt32 creationDisposition,
                                                  UInt32 flagsAndAttributes,
                                                  IntPtr template
                                                  );

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool GetFileInformationByHandle( IntPtr handle, ref FileInformation info );

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle( IntPtr handle );

        /// <summary>
        /// The low half is cast to uint so a negative int does not sign-extend over the high half.
        /// For example, high 1 and low -1 give 0x1FFFFFFFF. The result is local time.
        /// </summary>
        private DateTime DateTimeOf( FILETIME filetime ) {
            return DateTime.FromFileTime(((long)filetime.dwHighDateTime << 32) | (uint)filetime.dwLowDateTime);
        }

        public DateTime Creation {
            get {
                return DateTimeOf(CreationTime);
            }
        }

        public DateTime LastAccess {
            get {
                return DateTimeOf(LastAccessTime);
            }
        }

        public DateTime LastWrite {
            get {
                return DateTimeOf(LastWriteTime);
            }
        }

        /// <summary>
        /// Example: FileSizeHigh 1 and FileSizeLow 0 give 4294967296 bytes.
        /// </summary>
        public ulong FileSize {
            get {
                return ((ulong)FileSizeHigh << 32) | (ulong)FileSizeLow;
            }
        }

        public ulong FileIndex {
            get {
                return ((ulong)FileIndexHigh << 32) | (ulong)FileIndexLow;
            }
        }

        /// <summary>
        /// Opens the file only to obtain a handle for GetFileInformationByHandle. The handle is
        /// closed in the finally block on every path. Errors come back as the return value, and
        /// info is always assigned.
        /// </summary>
        public static Exception From( string filename, out FileInformation info ) {
            UInt32 desiredAccess = 0x80 | 8;
            IntPtr handle = CreateFileW(filename, desiredAccess, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            int lastError = Marshal.GetLastWin32Error();
            try {
                // -1 is the invalid-handle value CreateFileW returns when the open fails.
                if( handle == new IntPtr(-1) ) {
                    info = new FileInformation();
                    return new FileNotFoundException("File not found or file cannot be opened", filename);
                }
                info = new FileInformation();
                if( !GetFileInformationByHandle(handle, ref info) ) {
                    return new IOException("Cannot access information about " + filename);
                }
                return null;
            } finally {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Throwing form of From: it throws the exception the other overload returns.
        /// </summary>
        public static FileInformation From( string filename ) {
            FileInformation fi;
            Exception x = From(filename, out fi);
            if( x != null ) throw x;
            return fi;
        }
    }
}
