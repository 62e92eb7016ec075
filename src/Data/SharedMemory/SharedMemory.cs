using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Brimerel.Prometheus.Cmd;
using AccessMask = Brimerel.Prometheus.Security.SecurityDescriptor.AccessMask; 

namespace Brimerel.Prometheus.Data.SharedMemory
{
	/// <summary>
	/// The MemoryMappedFile class introduces the capability to map a file (e.g. to memory)
	/// </summary>
	public sealed class MemoryMappedFile: IDisposable
	{  
		///<summary>Private Locking Object</summary>
		private static object m_lock=new object();
		///<summary>Shared SecurityDescriptor</summary>
		private static Brimerel.Prometheus.Security.SecurityDescriptor m_securityDescriptor=null;
		///<summary>Use local memory mapping instead of global</summary>
		private static bool m_useLocalSharedMemory=false;
		
		///<summary>Running number (for arbitrary memory paging name)</summary>
		private static uint m_runner=1;
		///<summary>Current process ID</summary>
		private static long m_pid=System.Diagnostics.Process.GetCurrentProcess().Id;

		///<summary>Paging mode for memory mapped files</summary>
		/// <remarks>
		/// This enumeration describes the access rights for a memory mapped file to create.
		/// For opening memory mapped files within the same program, less rights may be enough.
		/// </remarks>
		public enum PagingMode: int
		{
			/// <summary>Read-only</summary>
			ReadOnly = 0x00000002,
			/// <summary>Read-write</summary>
			ReadWrite = 0x00000004,
			/// <summary>Read-copy-write</summary>
			WriteCopy = 0x00000008
			,
			/// <summary>Read and Execute (programs or code)</summary>
			ExecuteRead = 0x00000020,
			/// <summary>Read-write and Execute (programs or code)</summary>
			ExecuteReadWrite = 0x00000040
		}

		///<summary>Internal access mode for mapping indivdual address ranges within a memory mapped area</summary>
		[Flags]private enum AccessMode: int
		{
			///<summary>Copy-on-write</summary>
			Copy = 0x00000001,
			///<summary>Read-Only</summary>
			Read = 0x00000004,
			///<summary>Read and Write</summary>
			Write = 0x00000002,
			///<summary>Execute (programs or code)</summary>
			Execute = 0x00000020
		}

		#region Native Methods
		[DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr CreateFileMapping(IntPtr hFile, ref Brimerel.Prometheus.Security.SecurityAttributes securityAttributes,
			[MarshalAs(UnmanagedType.U4)] PagingMode mode, uint maximumSizeHigh, uint maximumSizeLow,
			[MarshalAs(UnmanagedType.LPTStr)] string name);

		[DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern IntPtr OpenFileMapping([MarshalAs(UnmanagedType.U4)] AccessMode mode, bool inheritHandle,
			[MarshalAs(UnmanagedType.LPTStr)] string name);

		[DllImport("kernel32.dll", SetLastError=true)]
		private static extern IntPtr MapViewOfFile(IntPtr handle, AccessMode access, uint offsetHigh, uint offsetLow, IntPtr size);

		[DllImport("kernel32.dll", SetLastError=true)]
		private static extern bool UnmapViewOfFile(IntPtr baseAddress);

		[DllImport("kernel32.dll", SetLastError=true)]
		private static extern bool CloseHandle(IntPtr handle);

		[DllImport("kernel32.dll")]
		private static extern void SetLastError(int code);
		#endregion Native Methods

		/// <summary>Create OS-specific shared memory object, whose name usage is NOT portable.</summary>
		/// <param name="memoryname">Name of the shared memory object to create</param>
		/// <param name="stream">Source file</param>
		/// <param name="mode">Access Mode</param>
		public MemoryMappedFile(string memoryname, System.IO.FileStream stream, PagingMode mode)
		{
			// Call the Win32 CreateFile Mapping Function
			m_name=memoryname;
			m_mode=mode;
			// Cleared first so a stale code cannot be read back as this call's result.
			// CreateFileMapping returns a valid handle and sets ERROR_ALREADY_EXISTS when the name
			// is taken.
			SetLastError(0);
			Security.SecurityAttributes attrs=new Security.SecurityAttributes((IntPtr)SecurityDescriptor, false);
			// The 64-bit length is split into high and low 32-bit halves, e.g. 5 GiB (0x140000000)
			// gives high 1 and low 0x40000000.
			m_handle=CreateFileMapping(stream.SafeFileHandle.DangerousGetHandle(), ref attrs, 
				mode, (uint)(stream.Length >> 32), (uint)stream.Length, memoryname);
			int err = Marshal.GetLastWin32Error();
			// Mapping ok but already exists:
			if (m_handle!=System.IntPtr.Zero && err==Const.ERROR_ALREADY_EXISTS)
			{
				// The handle refers to an object that already existed. It is closed so this
				// constructor never attaches to an existing mapping.
				CloseHandle(m_handle);
				m_handle=System.IntPtr.Zero;
				throw new MemoryMappedFileException("Can't create mmap "+memoryname+", object exists", err);
			}
			if (m_handle==System.IntPtr.Zero && err!=Const.SUCCESS)
			{
				// Take a stab at a few commonly encountered errors that are not fatal, but indicate resource exhaustion.
				if (err == Const.ERROR_COMMITMENT_LIMIT || err == Const.ERROR_NOT_ENOUGH_MEMORY) 
				{
					throw new System.InsufficientMemoryException("Can't create mmap "+memoryname+" of size "+stream.Length);
				}
				throw new MemoryMappedFileException("Can't create mmap "+memoryname+", code="+err, err);
			}
			m_mode=mode;
			// Size must be positive, so a zero-length stream throws ArgumentOutOfRangeException
			// here.
			Size=stream.Length;

			CollectStartInfo();
		}

		/// <summary>Create OS-specific shared memory object, whose name usage is NOT portable.</summary>
		/// <param name="memoryname">Name of the shared memory object to create</param>
		/// <param name="size">Size of resulting file (bytes)</param>
		public MemoryMappedFile(string memoryname, long size)
		{
			// Call the Win32 CreateFile Mapping Function
			m_name=memoryname;
			m_mode=PagingMode.ReadWrite;
			SetLastError(0);
			Security.SecurityAttributes attrs=new Security.SecurityAttributes((IntPtr)SecurityDescriptor, false);
			// A file handle of -1 (INVALID_HANDLE_VALUE) backs the mapping with the paging file
			// instead of a file.
			m_handle=CreateFileMapping((IntPtr)(-1), ref attrs, m_mode,
				(uint)(size >> 32), (uint)size, memoryname);
			int err = Marshal.GetLastWin32Error();
			// Mapping ok but already exists:
			if (m_handle!=System.IntPtr.Zero && err==Const.ERROR_ALREADY_EXISTS)
			{
				CloseHandle(m_handle);
				m_handle=System.IntPtr.Zero;
				throw new MemoryMappedFileException("Can't create mmap "+memoryname+", object exists", err);
			}
			if (m_handle==System.IntPtr.Zero)
			{
				if (err == Const.ERROR_NOT_ENOUGH_MEMORY)
				{
					throw new System.InsufficientMemoryException("Can't create mmap "+memoryname+" of size "+size);
				}
				throw new MemoryMappedFileException("Can't create mmap "+memoryname+", code="+err, err);
			}
			Size=size;

			CollectStartInfo();
		}

		/// <summary>Create OS-specific shared memory object with a random name</summary>
		/// <param name="size">Size of resulting file (bytes)</param>
		/// <remarks>
		/// The shared memory object will be named "Global\Alberich-ProcessId-RunningNumber"
		/// (or "Local\..." if UseLocalSharedMemory is set), where RunningNumber is increased
		/// upon each attempt until a name is found that does not exist yet.
		/// </remarks>
		public MemoryMappedFile(long size)
		{
			m_mode=PagingMode.ReadWrite;
			for (;;) // Repeat until file doesn't exist yet
			{
				// m_runner starts at 1 and is incremented first, so the first name tried ends in
				// 2, e.g. "Global\Alberich-4242-2" for process 4242.
				++m_runner;
				m_name=string.Format("{0}\\Alberich-{1}-{2}", 
					UseLocalSharedMemory ? "Local" : "Global", m_pid, m_runner);
				SetLastError(0);
				Security.SecurityAttributes attrs=new Security.SecurityAttributes((IntPtr)SecurityDescriptor, false);
				m_handle=CreateFileMapping((IntPtr)(-1), ref attrs, m_mode,
					(uint)(size >> 32), (uint)size, m_name);
				int err= Marshal.GetLastWin32Error();
				if (m_handle!=System.IntPtr.Zero && err==Const.ERROR_ALREADY_EXISTS)
				{
					// The name is already taken, so this handle is dropped and the loop retries
					// with the next running number.
					CloseHandle(m_handle);
					continue;
				}
				if (m_handle==System.IntPtr.Zero)
				{
					if (err == Const.ERROR_NOT_ENOUGH_MEMORY)
					{
						throw new System.InsufficientMemoryException("Can't create randomly named mmap of size "+size);
					}
					throw new MemoryMappedFileException("Can't create randomly named mmap, code="+err, err);
				}
				break;
			}
			Size=size;

			CollectStartInfo();
		}

		/// <summary>Open an already existing memory mapped file</summary>
		/// <param name="memoryname">Name of the shared memory object to open</param>
		/// <param name="mode">Paging Mode to open the memory object with</param>
		public MemoryMappedFile(string memoryname, PagingMode mode)
		{
			// Call the Win32 OpenFileMapping.
			m_name=memoryname;
			m_mode=mode;

			// Opening does not set Size. It stays 0 until a caller assigns it, and until then Map
			// records Address only for a requested size of 0.
			m_handle=OpenFileMapping(PagingModeToAccessMode(mode), false, memoryname);
			if (m_handle==System.IntPtr.Zero)
			{
				int err=Marshal.GetLastWin32Error();
				if (err == Const.ERROR_NOT_ENOUGH_MEMORY)
				{
					throw new System.InsufficientMemoryException("Can't open mmap "+memoryname);
				}
				throw new MemoryMappedFileException("Can't open mmap "+memoryname+", code="+err, err);
			}

			CollectStartInfo();
		}
        
		/// <summary>Number of users of this object</summary>
		private int m_users=1;
		/// <summary>Set once IncrementUsers has been used to maintain this object</summary>
		private bool m_usingIncrementDecrement=false;
        
		/// <summary>Native handle of the file mapping</summary>
		private IntPtr m_handle=System.IntPtr.Zero;
		/// <summary>Disposed flag</summary>
		private int m_disposed=0;
		/// <summary>All mapped pointers. These are unmapped on dispose.</summary>
		private List<IntPtr> m_baseAddresses=new List<IntPtr>();
		/// <summary>The standard address mapped (via Address{get})</summary>
		private IntPtr m_theAddress=System.IntPtr.Zero;
		/// <summary>File size</summary>
		private long m_size;
		/// <summary>Name</summary>
		private string m_name;
		/// <summary>Mode</summary>
		private PagingMode m_mode;
		/// <summary>Memory Pressure (bytes)</summary>
		private long m_pressure;
	
		/// <summary>Cleanup system resources to prevent resource leaks</summary>
		~MemoryMappedFile()
		{
			if (DebugMsg.Collecting)
			{
					DebugMsg.Msg("dtor for "+StartInfo);
			}
			m_disposed=1; // avoid memory corruption
			// Dispose(false) still unmaps views and closes the handle. If a constructor threw, the
			// handle is zero and only the view list is walked.
			Dispose(false);
		}

		/// <summary>Disposer</summary>
		private void Dispose(bool disposeEvenManagedStuff)
		{
			try
			{
				if (DebugMsg.Collecting)
				{
					DebugMsg.Msg("Disposing: "+StartInfo);
				}
			}
			catch
			{
			}
			try
			{
				// Iterate over a copy because Unmap removes entries from m_baseAddresses.
				IntPtr[] baseAddresses= m_baseAddresses.ToArray();
			
				for (int i=0; i<baseAddresses.Length; ++i)
				{
					IntPtr ptr= baseAddresses[i];
					// Each unmap is guarded on its own, so one failure does not stop the rest from
					// being unmapped or the handle from being closed.
					try
					{
						Unmap(ptr);
					}
					catch (Exception ex)
					{
						try
						{
							DebugMsg.Msg("Unmap error: "+ex.Message+": "+StartInfo);
						}
						catch
						{
						}
					}
				}
				m_baseAddresses.Clear();
			} 
			catch
			{
			}
			// Pressure is removed with the same amount Size added, and only once, because the
			// handle is zeroed afterwards.
			if (m_handle != System.IntPtr.Zero)
			{
				try
				{
					// Informal message that memory usage should be considered in GC
					if (m_pressure>0) GC.RemoveMemoryPressure(m_pressure);
				}
				catch (Exception ex)
				{
					try
					{
						DebugMsg.Msg("Pressure removal error: "+ex.Message+": "+StartInfo);
					}
					catch
					{
					}
				}
				try
				{
					CloseHandle(m_handle);
					if (DebugMsg.Collecting)
					{
						DebugMsg.Msg("Closed Handle: "+StartInfo);
					}
				}
				catch
				{
				}
				m_handle = System.IntPtr.Zero;
			}
		}

		#region IDisposable Implementation
		/// <summary>Returns whether the MappedFile has been disposed (by Dispose(), the last DecrementUsers or the destructor)</summary>
		public bool Disposed { get { return m_disposed!=0; } }

		/// <summary>Explicitly free resources (go Dispose pattern)</summary>
		public void Dispose()
		{
			// The exchange makes repeated or concurrent Dispose calls run the cleanup at most
			// once. It also returns early once DecrementUsers or the finalizer has set the flag.
			if (Interlocked.Exchange(ref m_disposed, 1)!=0)
			{
				try
				{
					if (DebugMsg.Collecting)
					{
						DebugMsg.Msg("Dispose afted being disposed: "+StartInfo);
					}
				}
				catch
				{
				}
				return;
			}

			lock (m_lock)
			{
				// Mixing Dispose with the user count is only reported. Disposal still proceeds and
				// any remaining users lose the mapping.
				if( m_usingIncrementDecrement == true)
					DebugMsg.Msg("The pair IncrementUsers/DecrementUsers is used to maintain this shared memory, INVALID DISPOSE!");
			}

			if (DebugMsg.Collecting)
			{
				try
				{
					StringBuilder sb=new StringBuilder();
					AddCallerInfo(sb, 2);
					DebugMsg.Msg("Dispose for "+StartInfo+" by "+sb.ToString());
				}
				catch
				{
				}
			}
			Dispose(true);
			GC.SuppressFinalize(this);
		}		
		#endregion IDisposable Implementation
		// Add stack trace info to string builder
		private void AddCallerInfo(StringBuilder sb, int jump)
		{
				// Frame 0 is this method and frame 1 its caller, so jump 2 starts at the caller's
				// caller. At most three frames are written, e.g. "File@12+Method#Other@Method".
				// Line numbers need debug symbols, and without a file name the declaring type's
				// name is used.
				StackTrace stackTrace=new StackTrace(true);		
				int framei=jump;
				for (;;)
				{			
					if (framei >= Math.Min(jump+3, stackTrace.FrameCount))
						break;
					if (framei!=jump) sb.Append('#');
					StackFrame frame= stackTrace.GetFrame(framei);
					string filename=System.IO.Path.GetFileNameWithoutExtension(frame.GetFileName());
					if ((filename??"")=="")
					{
						filename=frame.GetMethod().DeclaringType.Name;
					}
					sb.Append(filename);
					sb.Append('@');
					if (frame.GetFileLineNumber()>0)
					{
						sb.Append(frame.GetFileLineNumber());
						sb.Append('+');
					}
					sb.Append(frame.GetMethod().Name);
					++framei;
				}
		}
		// String representation of creation info
		private string StartInfo;
		// Put future creation info in string
		private void CollectStartInfo()
		{
			// Called last in each constructor so name, handle and size are final. From here, jump
			// 2 starts at the constructor itself.
			if (DebugMsg.Collecting)
			{
				StringBuilder sb=new StringBuilder();
				sb.Append("SHM, name=");
				sb.Append((m_name==null) ? "Anonymous" : m_name);
				sb.Append(", handle=");
				sb.Append(m_handle.ToString());
				sb.Append(", size=");
				sb.Append(this.Size.ToString());
				sb.Append(", caller=");
				AddCallerInfo(sb, 2);
				StartInfo=sb.ToString();
				DebugMsg.Msg("Creating Shared : "+StartInfo);
			}
			else
			{
				StartInfo="??";
			}
		}

		/// <summary>
		/// Local Shared Memory
		/// </summary>
		/// <remarks>
		/// If the Crew stuff is written to a different console session (not "global"),
		/// the server must start up with different credentials. We try to support
		/// that scenario.
		/// </remarks>
		public static bool UseLocalSharedMemory 
		{ 
			// Read only when the random-name constructor builds a name, so a change affects only
			// objects created afterwards.
			get { return m_useLocalSharedMemory; } 
			set { m_useLocalSharedMemory=value; } 
		}

		/// <summary>Retrieve the SecurityDescriptor</summary>
		private static Brimerel.Prometheus.Security.SecurityDescriptor SecurityDescriptor
		{ 
			get
			{
				// Built once and shared by every object created afterwards. It applies only to
				// mappings this class creates, not to ones it opens.
				if (m_securityDescriptor==null)
				{
					m_securityDescriptor=new Brimerel.Prometheus.Security.SecurityDescriptor(false, false);
					m_securityDescriptor.Grant(WellKnownSidType.CreatorOwnerSid, AccessMask.All);
					m_securityDescriptor.Grant(WellKnownSidType.LocalSystemSid, AccessMask.All);
					m_securityDescriptor.Grant(WellKnownSidType.BuiltinAdministratorsSid, AccessMask.ReadWrite);
					m_securityDescriptor.Grant(WellKnownSidType.NetworkServiceSid, AccessMask.ReadWrite);
					m_securityDescriptor.Grant(WellKnownSidType.LocalServiceSid, AccessMask.ReadWrite);
					m_securityDescriptor.Grant(WellKnownSidType.ServiceSid, AccessMask.ReadWrite);
					// Grants to these named accounts are best effort: any exception is swallowed
					// and the descriptor is used without them.
					try
					{
						m_securityDescriptor.Grant(Brimerel.Prometheus.Security.AccountName.Xcalibur, AccessMask.ReadWrite);
					} 
					catch
					{
					}
					try
					{
						m_securityDescriptor.Grant(Brimerel.Prometheus.Security.AccountName.Exactive, AccessMask.All);
					}
					catch
					{
					}
					// Ordinary users get read access only.
					m_securityDescriptor.Grant(WellKnownSidType.BuiltinUsersSid, AccessMask.Read);
				}
				return m_securityDescriptor;
			} 
		}
       
		/// <summary>Access mode for the given paging mode</summary>
		private AccessMode PagingModeToAccessMode(PagingMode mode)
		{
			// PagingMode values are the Win32 page protection flags used at creation, and
			// AccessMode values are the FILE_MAP flags used when opening or mapping a view.
			// WriteCopy maps to copy-on-write views.
			switch (mode) 
			{
				case PagingMode.ReadOnly:
					return AccessMode.Read;
				case PagingMode.ReadWrite:
					return AccessMode.Read | AccessMode.Write;
				case PagingMode.WriteCopy:
					return AccessMode.Copy;
				case PagingMode.ExecuteRead:
					return AccessMode.Read | AccessMode.Execute;
				case PagingMode.ExecuteReadWrite:
					return AccessMode.Read | AccessMode.Write | AccessMode.Execute;
			}
			// An unlisted mode yields no access bits.
			return (AccessMode)0;
		}

		/// <summary>Size (bytes) of the objct</summary>
		public long Size
		{
			get { return m_size; }
			set 
			{
				// Size is write-once: after the first positive value, later assignments are
				// ignored, and a value of zero or less throws only while Size is unset. The same
				// amount is added as GC memory pressure and removed on dispose.
				if (m_size==0)
				{
					if (value <= 0)
					{
						throw new ArgumentOutOfRangeException("Size", value, "Size of shared memory/mapped file must be > 0.");
					}

					// Informal message that memory usage should be considered in GC
					m_pressure=value;
					GC.AddMemoryPressure(m_pressure);

					m_size=value;
				}
			}
		}

		/// <summary>Formal name of the memory mapped file</summary>
		public string Name { get { return m_name; } }

		/// <summary>Paging mode of the memory mapped file</summary>
		public PagingMode Mode { get { return m_mode; } }

		/// <summary>Map a region of the memory mapped file into the process address space</summary>
		/// <param name="offset">Offset to the file. The offset must be 64k-aligned.</param>
		/// <param name="size">The size of the mapping in bytes. Use 0 for the remainder of the file.</param>
		/// <param name="mode">Mapping access mode</param>
		/// <returns>IntPtr to address space or IntPtr.Zero in case of error</returns>

		public IntPtr Map(
					long offset, 
					IntPtr size, 
					PagingMode mode
				)
		{
			if (offset < 0)
			{
				throw new ArgumentOutOfRangeException("Offset", offset, "Offset of shared memory/mapped file must be >= 0.");
			}
			if (((long)size) < 0)
			{
				throw new ArgumentOutOfRangeException("Size", size, "Size of a memory mapped areas must be >= 0.");
			}

			// The offset is split like the creation size. It must be a multiple of the system
			// allocation granularity, otherwise the call fails and IntPtr.Zero is returned.
			IntPtr result = 
				MapViewOfFile(m_handle, PagingModeToAccessMode(mode), (uint)(offset >> 32), (uint)offset,
				size);

			if (result!=IntPtr.Zero)
			{
				// Must unmap what we map
				m_baseAddresses.Add(result);

				// If this is the only/first mapping, and it maps from the start of the memory
				// object, store it as m_theAddress. We cannot reliably determine the size of
				// the memory mapped part, but if the requested size is 0 (rest of the file),
				// or the same size as the memory mapped file's massaged size, we can assume
				// that we map the whole thing.
				//
				// If it's a slice, better use the output from Map() to know the address.
				if (m_theAddress==IntPtr.Zero && offset==0 && (size==IntPtr.Zero || size==(IntPtr)m_size))
				{
					m_theAddress=result;
				}

				return result;
			}
			else
				return result;
		}
		/// <summary>Map a region of the memory mapped file into the process address space</summary>
		/// <param name="mode">Paging mode</param>
		/// <returns>IntPtr to address space of entire mapped object or IntPtr.Zero in case of error</returns>
		public IntPtr Map(PagingMode mode)
		{
			return Map(0, IntPtr.Zero, mode);
		}
		/// <summary>Map a region of the memory mapped file into the process address space (same paging mode as object)</summary>
		/// <returns>IntPtr to address space of entire mapped object or IntPtr.Zero in case of error</returns>
		public IntPtr Map()
		{
			return Map(m_mode); 
		}
		/// <summary>Unmap function</summary>
		/// <param name="baseAddress">
		/// Base address of the memory mapped file in the distinct process address space. 
		/// This must be the result of a previous Map call.
		/// </param>
		public void Unmap(IntPtr baseAddress)
		{
			if (baseAddress == IntPtr.Zero) 
				return;
			// Addresses not produced by this object's Map, or already unmapped, are ignored, so a
			// second Unmap has no effect.
			if (m_baseAddresses.Remove(baseAddress))
			{
				// No valid base address left:
				if (baseAddress==m_theAddress)
					m_theAddress=IntPtr.Zero;
				// Free memory
				UnmapViewOfFile(baseAddress);
			}
		}

		/// <summary>Base address of the file's view of memory, can be IntPtr.Zero if unknown</summary>
		/// <remarks>
		/// If no view of the whole object has been mapped yet, it is mapped on first access.
		/// </remarks>
		public IntPtr Address 
		{
			get 
			{
				// If mapping fails the address stays zero, and every later access tries again.
				if (m_theAddress==IntPtr.Zero)
				{
					Map();
				}
				return m_theAddress; 
			}
			// No setter, nothing yields a valid base address, especially not
			// the numeric value of another process (in Windows, the address needs to mean something).
			// The results would be a memory access violation.
		}

		/// <summary>The object was started (created) by another process, that's why we need to open one</summary>
		public void IncrementUsers()
		{
			// m_lock is static, so user counting is serialized across all instances.
			lock (m_lock)
			{
				if (Disposed)
				{
					throw new ObjectDisposedException("MemoryMappedFile");
				}
				// m_users starts at 1 for the creator, so after one increment two DecrementUsers
				// calls are needed before the object is disposed.
				++m_users;
				// Marks the object so that a direct Dispose() is reported as misuse.
				m_usingIncrementDecrement  = true;
			}
			if (DebugMsg.Collecting)
			{
				StringBuilder sb=new StringBuilder();
				AddCallerInfo(sb, 2);
				DebugMsg.Msg("Incremented to "+m_users+": "+StartInfo+" by "+sb.ToString());
			}
		}
		/// <summary>This object is released by another process</summary>
		public void DecrementUsers()
		{
			if (DebugMsg.Collecting)
			{
				StringBuilder sb=new StringBuilder();
				AddCallerInfo(sb, 2);
				DebugMsg.Msg("Decremented to "+(m_users-1)+": "+StartInfo+" by "+sb.ToString());
			}
			lock (m_lock)
			{
				// After disposal a decrement is silently ignored, while an increment throws.
				if (Disposed)
				{
					return;
				}
				if (--m_users==0)
				{
					// Setting the flag before Dispose(true) makes a later Dispose() return early.
					m_disposed=1;
					Dispose(true);
					GC.SuppressFinalize(this);
				}
			}
		}
	}

	/// <summary>Native shared memory object exception</summary>
	/// <remarks>
	/// This class has a system code which can be read from the respective property.
	/// </remarks>
	public class MemoryMappedFileException: System.IO.IOException
	{
		/// <summary>System Code</summary>
		private int m_systemCode;

		/// <summary>Constructor</summary>
		/// <param name="message">Text message</param>
		/// <param name="systemCode">GetLastError code, as obtained from the operating system</param>
		public MemoryMappedFileException(string message, int systemCode) : base(message)
		{
			// systemCode is the Win32 error read by Marshal.GetLastWin32Error after the failing
			// call.
			m_systemCode=systemCode;
		}

		/// <summary>System Code</summary>
		public int SystemCode
		{
			get { return m_systemCode; }
		}
	}
}
