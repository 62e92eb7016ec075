// Stand-in for the raw-file writer of the suite's raw-file writer wrapper (Brimerel.Prometheus.IoWrapper),
// which wraps the instrument maker's raw-file library that can't be had here. It writes no raw-file
// format: it creates the named file and saves the sequence row and the stored methods into it as text.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brimerel.Prometheus.IoWrapper
{
    /// <summary>
    /// The sequence row of a raw file.
    /// </summary>
    public class IwSampleInformation
    {
        public string SampleName { get; set; }
        public string Comment { get; set; }
        public string InstrumentMethodFile { get; set; }
    }

    /// <summary>
    /// Writes a raw file.
    /// </summary>
    public class IwIRawFileWriter : IDisposable
    {
        #region Private Data
        private FileStream m_file;
        private IwSampleInformation m_seqRow = new IwSampleInformation();
        private StringBuilder m_methods = new StringBuilder();
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="IwIRawFileWriter"/> class and creates the file.
        /// </summary>
        /// <param name="fileName">The name of the raw file.</param>
        /// <param name="overwrite">True to replace an existing file, false to fail on one.</param>
        public IwIRawFileWriter( string fileName, bool overwrite )
        {
            m_file = new FileStream( fileName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.Read | FileShare.Delete );
        }

        /// <summary>Gets the full name of the raw file.</summary>
        public string RawFileName
        {
            get { return m_file == null ? null : m_file.Name; }
        }

        /// <summary>Gets whether the writer is disposed.</summary>
        public bool Disposed
        {
            get { return m_file == null; }
        }

        /// <summary>Gets the sequence row of the file.</summary>
        public IwSampleInformation SeqRow
        {
            get { return m_seqRow; }
        }

        /// <summary>Gets whether storing a method deletes the method file (it does).</summary>
        public bool StoringMethodContentDeletesFile
        {
            get { return true; }
        }

        /// <summary>
        /// Replaces the sequence row of the file.
        /// </summary>
        public void UpdateSequenceRow( IwSampleInformation row )
        {
            m_seqRow = row;
        }

        /// <summary>
        /// Keeps the content of a method file for the named instruments and deletes the method file.
        /// </summary>
        public void StoreInstrumentMethod( string file, string[] registryNames, string[] instrumentNames )
        {
            m_methods.AppendFormat( "Method {0} ({1}):", string.Join( ",", registryNames ), string.Join( ",", instrumentNames ) );
            m_methods.AppendLine();
            m_methods.AppendLine( File.ReadAllText( file ) );
            File.Delete( file );
        }

        /// <summary>
        /// Flushes what is written to the disk.
        /// </summary>
        /// <returns>True on success, false when disposed.</returns>
        public bool RefreshViewOfFile()
        {
            if (Disposed)
            {
                return false;
            }
            m_file.Flush( true );
            return true;
        }

        /// <summary>
        /// Writes the sequence row and the stored methods into the file.
        /// </summary>
        /// <param name="partial">True for a partial save during the acquisition.</param>
        /// <returns>True on success, false when disposed.</returns>
        public bool SaveRawFile( bool partial )
        {
            if (Disposed)
            {
                return false;
            }
            StringBuilder text = new StringBuilder();
            text.AppendLine( "Save=" + (partial ? "partial" : "complete") );
            text.AppendLine( "SampleName=" + m_seqRow.SampleName );
            text.AppendLine( "Comment=" + m_seqRow.Comment );
            text.AppendLine( "InstrumentMethodFile=" + m_seqRow.InstrumentMethodFile );
            text.Append( m_methods );
            byte[] bytes = Encoding.UTF8.GetBytes( text.ToString() );
            m_file.SetLength( 0 );
            m_file.Write( bytes, 0, bytes.Length );
            m_file.Flush( true );
            return true;
        }

        #region IDisposable Members

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Dispose()
        {
            FileStream file = m_file;
            m_file = null;
            if (file != null)
            {
                file.Dispose();
            }
        }

        #endregion
    }
}
