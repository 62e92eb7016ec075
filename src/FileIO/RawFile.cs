using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Brimerel.Prometheus.IoWrapper;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// The class that provides access (read and write) to a brimerel raw file.
    /// </summary>
    public class RawFile : IDisposable
    {
        /// <summary>
        /// Is the wrapper object that implements the raw file access.
        /// </summary>
        private IwIRawFileWriter m_rawFile;

        /// <summary>
        /// Is true if the file was opened by a tune session, otherwise false.
        /// </summary>
        private bool m_openedByTune;

        /// <summary>
        /// The virtual mass spectrometer object.
        /// </summary>
        private VirtualMs m_vms;

        /// <summary>
        /// The virtual analog traces reader.
        /// </summary>
        private VirtualAnalogMS m_vams;

        /// <summary>
        /// Parses per scan information for analog data.
        /// </summary>
        private ScanInfoParser m_scanInfoParser;

        /// <summary>
        /// Is a temporary method file name, that is kept to delete it again on close.
        /// </summary>
        private string m_temporaryMethodName;

        /// <summary>
        /// Is the AD channel mask, in which a channel is enabled when its bit is set.
        /// </summary>
        private int m_adMask;

        /// <summary>
        /// Is true if already Dispose'd, otherwise false.
        /// </summary>
        private int m_disposed;

        /// <summary>
        /// The OID Wrapper object, that provides methods for OIDs / and GUIDs used by .NET (COM is no longer used).
        /// </summary>
        private WrapperBase m_wrapper = WrapperBase.Singleton;

        /// <summary>
        /// Initializes a new instance of the <see cref="RawFile"/> class.
        /// </summary>
        /// <param name="filename">The name of file to open or create.</param>
        /// <param name="openedByTune">True if the file was opened by tune, otherwise false.</param>
        /// <param name="scanInfoParser">Per scan information parser.</param>
        /// <param name="adMask">The mask that enables or disables AD channels.</param>
        public RawFile(string filename, bool openedByTune, ScanInfoParser scanInfoParser, int adMask)
        {
            m_openedByTune = openedByTune;
            m_scanInfoParser = scanInfoParser;
            m_adMask = adMask;
            // The writer is created here. Every other member depends on m_rawFile staying non-null
            // until Close.
            m_rawFile = m_wrapper.CreateRawFileWriter( filename, true );
        }

        /// <summary>
        /// Gets if that object is disposed.
        /// </summary>
        public bool Disposed
        {
            // m_disposed is an int instead of a bool so that Interlocked.Exchange can set it
            // atomically.
            get { return this.m_disposed != 0; }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="RawFile"/> class. Only then it needs disposal.
        /// </summary>
        /// <remarks>
        /// Classes that are not sealed must declare a destructor.
        /// </remarks>
        ~RawFile()
        {
            // The finalizer and Dispose() both end in Close. The flag only keeps Dispose() from
            // running a second time.
            Interlocked.Exchange( ref m_disposed, 1 );
            Dispose( false );
        }

        /// <summary>
        /// Dispose of the resources that are in use.
        /// </summary>
        /// <param name="disposeEvenManagedStuff">True to dispose of all opened resources, false if the Dispose was triggered by the destructor.</param>
        protected void Dispose( bool disposeEvenManagedStuff )
        {
            try
            {
                // Close errors are swallowed so disposal never throws, including when it runs on
                // the finalizer thread.
                Close();
            }
            catch { }
        }

        #region IDisposable Members

        /// <summary>
        /// This is the dispose method of the interface IDisposable. It closes all opened resources.
        /// </summary>
        public virtual void Dispose()
        {
            // Only the first caller sees 0 here, so repeated or concurrent Dispose calls close the
            // file once.
            if ( Interlocked.Exchange( ref m_disposed, 1 ) != 0 )
                return;
            Dispose( true );
            // After an explicit Dispose, the finalizer must not close the file again.
            GC.SuppressFinalize( this );
        }

        #endregion

        /// <summary>
        /// Closes and saves the file without disposing the object, can only executed once, further executions fail until the instance is disposed.
        /// </summary>
        /// <returns>Null or an error message if something went wrong.</returns>
        public string Close()
        {
            string error = null;
            IwIRawFileWriter oldFile = m_rawFile;
            // The name is read before m_rawFile is cleared, because FileName returns null
            // afterwards.
            string filename = this.FileName;
            // Clearing the field first makes FileName, Save, RefreshViewOfFile and the setters see
            // a closed file. A second Close then skips all writer steps.
            m_rawFile = null;
            if (oldFile != null && !oldFile.Disposed)
            {
                // first, ensure that all writes are flushed to the disk.
                try
                {
                    // The order is flush, dispose the virtual instruments, save, then dispose the
                    // writer. A false result or exception at one step is recorded, and the
                    // remaining steps still run.
                    error = oldFile.RefreshViewOfFile() ? error : "Error saving " + filename + " to disk";
                }
                catch 
                {
                    error = error ?? "Exception saving " + filename + " to disk";
                }

                // then, alter the old wrapper to break all sequences.
                try
                {
                    // Fields are cleared before Dispose, so GetAnalogMS and GetMs build fresh
                    // objects instead of returning disposed ones.
                    VirtualAnalogMS vams = m_vams;
                    m_vams = null;
                    if (vams != null)
                    {
                        vams.Dispose();
                    }
                }
                catch { }
                try
                {
                    VirtualMs vms = m_vms;
                    m_vms = null;
                    if (vms != null)
                    {
                        vms.Dispose();
                    }
                }
                catch { }

                // then, save trailers
                try
                {
                    // A false result replaces an earlier message, while an exception keeps the
                    // earlier one.
                    error = oldFile.SaveRawFile( false ) ? error : "Error saving " + filename + " to disk";
                }
                catch 
                {
                    error = error ?? "Exception saving " + filename + " to disk";
                }

                // close file handle.
                try
                {
                    oldFile.Dispose();
                }
                catch { }
            }

            // This runs even when the writer was already gone. Deletion errors are ignored, and
            // the name is cleared so no retry happens.
            if (m_temporaryMethodName != null)
            {
                try
                {
                    File.Delete( m_temporaryMethodName );
                }
                catch {}
                m_temporaryMethodName = null;
            }

            return error;
        }

        /// <summary>
        /// Updates the method file name inside the raw file.
        /// </summary>
        /// <param name="methodName">The new name of the method file for the next scans of the raw file.</param>
        /// <param name="path">Path of the raw file.</param>
        /// <value>The new method file name to be used in the raw file sequence row.</value>
        /// <param name="registryName">The registry name of the instrument owning this method.</param>
        /// <param name="instrumentName">The instrument's unique name inside the system.</param>
        public void SetMethodName( string methodName, string path, string registryName, string instrumentName )
        {
            // m_rawFile is used without a null check, so this must not be called after Close.
            if (m_rawFile.StoringMethodContentDeletesFile)
            {
                // When storing deletes the stored file, a copy in the raw file's directory is
                // stored instead, so the caller's method file survives. The GUID keeps copy names
                // apart, and each call replaces the remembered name, so Close deletes only the
                // latest copy. Any failure while copying or storing returns without touching the
                // sequence row.
                try
                {
                    // get a temporary file name in the target's directory
                    m_temporaryMethodName = Path.Combine( path, "temp_" + Guid.NewGuid().ToString() + ".meth" );

                    // copy to the temporary file name
                    using (FileStream dest = new FileStream( m_temporaryMethodName, FileMode.Create, FileSystemRights.Write,
                        FileShare.Delete | FileShare.Read | FileShare.Write, 65536, FileOptions.None, Security.DefaultFile.SafeSecurity ))
                    {
                        // The copy is made in 64 KiB blocks. Both streams share read, write and
                        // delete access, so other holders of the files are not blocked.
                        using (FileStream src = new FileStream( methodName, FileMode.Open, FileAccess.Read,
                            FileShare.Delete | FileShare.Read | FileShare.Write, 65536 ))
                        {
                            byte[] buf = new byte[65536];
                            int bytes;
                            while ((bytes = src.Read( buf, 0, buf.Length )) > 0)
                            {
                                dest.Write( buf, 0, bytes );
                            }
                        }
                        // The copy is complete and its stream closed before the writer stores it.
                        dest.Flush();
                    }

                    // store new method
                    m_rawFile.StoreInstrumentMethod( m_temporaryMethodName, new string[] { registryName }, new string[] { instrumentName } );
                }
                catch { return; }
            }
            else
            {
                m_rawFile.StoreInstrumentMethod( methodName, new string[] { registryName }, new string[] { instrumentName } );
            }

            // The sequence row gets the caller's name, not the name of the temporary copy.
            InstrumentMethodName = methodName;
        }

        /// <summary>
        /// Gets a value indicating whether the file was opened by Tune.
        /// </summary>
        public bool OpenedByTune
        {
            get
            {
                return m_openedByTune;
            }
        }

        /// <summary>
        /// Gets the virtual mass spectrometer associated with this file.
        /// </summary>
        /// <returns>The virtual mass spectrometer interface to the file.</returns>
        public VirtualMs GetMs()
        {
            if (m_vms == null)
            {
                // It is created on first request and cached until Close clears it.
                m_vms = new VirtualMs( this );
            }
            return m_vms;
        }

        /// <summary>
        /// Gets the virtual analog MS associated with this file.
        /// </summary>
        /// <returns>The virtual analog MS interface to the file.</returns>
        public VirtualAnalogMS GetAnalogMS()
        {
            if (m_vams == null)
            {
                // It is built from the current FileName, which is null once the file is closed.
                m_vams = new VirtualAnalogMS( FileName, m_adMask );
            }
            return m_vams;
        }

        /// <summary>
        /// Flush all view's buffers to their underlying files.
        /// </summary>
        /// <returns>True if the flushing worked as expected, otherwise false.</returns>
        public bool RefreshViewOfFile()
        {
            // A closed file and an exception both report false.
            if (m_rawFile == null || m_rawFile.Disposed)
            {
                return false;
            }

            try
            {
                return m_rawFile.RefreshViewOfFile();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the file name of the raw file.
        /// </summary>
        /// <value>The name of the disk file or null if unknown, because the file is already disposed.</value>
        public string FileName
        {
            get
            {
                if (m_rawFile == null)
                {
                    return null;
                }
                return m_rawFile.RawFileName;
            }
        }

        /// <summary>
        /// Sets the new sample name.
        /// </summary>
        /// <value>The new sample name to be used in the raw file sequence row.</value>
        public string SampleName
        {
            set
            {
                if (m_rawFile != null)
                {
                    // This rewrites the whole sequence row and is ignored after Close; Comment and
                    // InstrumentMethodName work the same way.
                    IwSampleInformation row = m_rawFile.SeqRow;
                    row.SampleName = value;
                    m_rawFile.UpdateSequenceRow( row );
                }
            }
        }

        /// <summary>
        /// Sets the new sample information.
        /// </summary>
        /// <value>The new comment to be used in the raw file sequence row.</value>
        public string Comment
        {
            set
            {
                if (m_rawFile != null)
                {
                    IwSampleInformation row = m_rawFile.SeqRow;
                    row.Comment = value;
                    m_rawFile.UpdateSequenceRow( row );
                }
            }
        }

        /// <summary>
        /// The method file name of that file.
        /// </summary>
        /// <value>The new method file nameto be used in the raw file sequence row.</value>
        public string InstrumentMethodName
        {
            set
            {
                if (m_rawFile != null)
                {
                    IwSampleInformation row = m_rawFile.SeqRow;
                    row.InstrumentMethodFile = value;
                    m_rawFile.UpdateSequenceRow( row );
                }
            }
        }

        /// <summary>
        /// Saves the current file.
        /// </summary>
        /// <param name="partialSave">Indicates whether or not the current save operation will be a partial save.</param>
        /// <returns>True if the file is successfully saved, otherwise false.</returns>
        public bool Save( bool partialSave )
        {
            // This returns false after Close. Exceptions from SaveRawFile are not caught here,
            // unlike in RefreshViewOfFile.
            if (m_rawFile == null || m_rawFile.Disposed)
            {
                return false;
            }
            return m_rawFile.SaveRawFile( partialSave );
        }

        /// <summary>
        /// Gets the scan info parser.
        /// </summary>
        /// <value>Return a scan info parser that is appropriate for this file.</value>
        public ScanInfoParser ScanInfoParser
        {
            get { return m_scanInfoParser; }
        }

        /// <summary>
        /// Returns the name of the real raw file (for continous scan files like <i>xyz_000.raw</i> or
        /// <i>xyz_a_000.raw</i>).
        /// </summary>
        /// <param name="filename">The first name of such a raw file.</param>
        /// <returns>The full name of the file that is the youngest file, or null if the filename argument
        /// is invalid.</returns>
        public static string TrueFileNameOf( string filename )
        {
            if (string.IsNullOrEmpty( filename ))
            {
                return null;
            }

            try
            {
                // Relative or missing paths give null.
                if (File.Exists( filename ) && Path.IsPathRooted( filename ))
                {
                    // the file itself and all continued files of the same name.
                    List<string> all = new List<string>( new string[] { filename } );
                    // For "C:\data\xyz.raw" the pattern is "xyz_*.raw", which matches
                    // "xyz_000.raw" and "xyz_a_000.raw". The given file itself is also a
                    // candidate.
                    string pattern = Path.GetFileNameWithoutExtension( filename ) + "_*" + Path.GetExtension( filename );
                    all.AddRange( Directory.GetFiles( Path.GetDirectoryName( filename ), pattern ) );

                    // look for all that are now converted and visible in the file system.
                    List<FileInfo> list = new List<FileInfo>();
                    foreach (string file in all)
                    {
                        FileInfo fi = new FileInfo( file );
                        try
                        {
                            // A file that opens for shared reading counts only if it was created
                            // within the last 30 seconds.
                            using (fi.Open( FileMode.Open, FileAccess.Read, FileShare.Read ))
                            {
                                // that is a possible candidate
                                if (fi.CreationTime.AddSeconds( 30 ) > DateTime.Now)
                                {
                                    list.Add( fi );
                                }
                            }
                        }
                        catch
                        {
                            // A file that cannot be opened counts if it was created within the
                            // last 15 minutes.
                            if (fi.CreationTime.AddMinutes( 15 ) > DateTime.Now)
                            {
                                list.Add( fi );
                            }
                        }
                    }

                    // The candidate written most recently wins. With no candidates, First throws
                    // and the outer catch turns that into null, as it does any IO error.
                    if (list.Count >= 0)
                    {
                        // youngest one in the list.
                        return (from n in list orderby n.LastWriteTime descending select n.FullName).First();
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
