/*
 * Reads and changes privileges on the current process token through AdvApi32 calls. Token
 * information is requested as raw bytes and decoded by hand into LUID-and-attribute entries.
 * SetPrivilege reads the full privilege list, flips the enabled bit of one entry, re-encodes the
 * list in the same layout and writes it back. Privilege names are first turned into LUIDs by
 * LookupPrivilegeValue. IsTokenLimited and IsVista report the elevation state and OS generation.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;

namespace Brimerel.Prometheus.Security
{
	public class PrivilegeCheck
	{
		#region P/Invokes

		/// <summary>
		/// Maps a privilege name to its 64-bit LUID; the null system argument looks the name up on
		/// the local machine.
		/// </summary>
		[SuppressMessage("Microsoft.Security", "CA5122:PInvokesShouldNotBeSafeCriticalFxCopRule", Justification = "11TF19-3 remove overriding SecurityTransparent for this P/Invoke, use default security level.")]
		[DllImport("AdvApi32",CharSet=CharSet.Unicode,SetLastError=true)]
		private static extern bool LookupPrivilegeValue(string system, string name, ref long luid);

		/// <summary>
		/// Fills the caller's buffer with the requested token information class; done receives the
		/// number of bytes written.
		/// </summary>
		[SuppressMessage("Microsoft.Security", "CA5122:PInvokesShouldNotBeSafeCriticalFxCopRule", Justification = "11TF19-3 remove overriding SecurityTransparent for this P/Invoke, use default security level.")]
		[DllImport("AdvApi32",SetLastError=true)]
		private static extern bool GetTokenInformation(IntPtr tokenHandle, int informationClass, byte[] buffer, int bufferSize, ref int done);

		/// <summary>
		/// Applies the attribute entries in newState to the token; the previous state is written
		/// into the last buffer.
		/// </summary>
		[SuppressMessage("Microsoft.Security", "CA5122:PInvokesShouldNotBeSafeCriticalFxCopRule", Justification = "11TF19-3 remove overriding SecurityTransparent for this P/Invoke, use default security level.")]
		[DllImport("AdvApi32",SetLastError=true)]
		private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, byte[] newState, int bufferSize, byte[] buffer, ref int done);

		#endregion


		#region Privileges

		public const string SE_CREATE_GLOBAL_NAME	= "SeCreateGlobalPrivilege";
		public const string SE_SECURITY_NAME		= "SeSecurityPrivilege";
		public const string SE_RESTORE_NAME			= "SeRestorePrivilege";

		#endregion


		#region internals for interaction with the native API

		/// <summary>
		/// One entry of the token privilege list, held as a LUID plus attribute flags, where bit 2
		/// marks the privilege as enabled.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct LuidAndAttributes
		{
			// private struct LUID_AND_ATTRIBUTES {	LUID	Luid;		DWORD	Attributes;}
			public long		LUID;
			public uint		Flags;

			/// <summary>
			/// Builds the native list layout: a 4-byte count followed by 12 bytes per entry (8 for
			/// the LUID, 4 for the flags). Two entries give 4+2*12 = 28 bytes. BitConverter uses
			/// the machine's byte order, which is the order the native API reads on the same
			/// machine.
			/// </summary>
			public static byte[] ToSystemBuffer(LuidAndAttributes[] array)
			{
				byte[] bytes = new byte[4+array.Length*12];
				Array.Copy(BitConverter.GetBytes(array.Length),0,bytes,0,4);
				int j = 4;
				for(int i = 0; i<array.Length; i++)
				{
					Array.Copy(BitConverter.GetBytes(array[i].LUID),0,bytes,j,8);
					Array.Copy(BitConverter.GetBytes(array[i].Flags),0,bytes,j+8,4);
					j+=12;
				}
				return bytes;
			}
		}

		/// <summary>
		/// Decodes the layout produced by GetTokenInformation and ToSystemBuffer, returning an
		/// empty array when fewer than 4 bytes came back.
		/// </summary>
		private static LuidAndAttributes[]	DecodePrivileges(byte[] buffer, int done)
		{
			if( done<4 )
				return new LuidAndAttributes[0];

			int		count	= BitConverter.ToInt32(buffer,0);
			// The byte count must match the stated entry count exactly; for example, count 3 needs
			// done == 40. Any mismatch yields an empty list rather than a partial one.
			if( count*12+4 != done )
				return new LuidAndAttributes[0];

			int		i		= 4;
			LuidAndAttributes[] attrs = new LuidAndAttributes[count];
			for(int j=0; j<count; j++)
			{
				attrs[j].LUID		= BitConverter.ToInt64(buffer,i);
				attrs[j].Flags		= BitConverter.ToUInt32(buffer,i+8);
				i += 12;
			}
			return attrs;
		}

		#endregion


		#region Access token query - IsVista, IsTokenLimited, TokenData

		public static bool IsVista
		{
			get
			{
				// Version 6 and above on the NT platform counts as true.
				return Environment.OSVersion.Platform==PlatformID.Win32NT && Environment.OSVersion.Version.Major>=6;
			}
		}

		/// <summary>
		/// Queries a single-number token information class, first with a 4-byte buffer and then
		/// with an 8-byte buffer. A try succeeds only when the call returns true and fills the
		/// whole buffer.
		/// </summary>
		private static bool	GetTokenWord(IntPtr token, int index, out long value)
		{
			// try 32 bit
			int		done	= 0;
			// GetBytes(1) only provides a 4-byte buffer; its content is overwritten by the call.
			byte[]	result	= BitConverter.GetBytes(1);
			if( GetTokenInformation(token,index,result,result.Length,ref done) && done==result.Length )
			{
				value = BitConverter.ToInt32(result,0);
				return true;
			}

			// failed: nice try, try 64 bit
			result	= BitConverter.GetBytes(1L);
			if( GetTokenInformation(token,index,result,result.Length,ref done) && done==result.Length )
			{
				value = BitConverter.ToInt64(result,0);
				return true;
			}

			// failed for the worst
			value = 0L;
			return false;
		}

		public static bool	IsTokenLimited
		{
			get
			{
				try
				{
					// get token into temporary
					WindowsIdentity id		= WindowsIdentity.GetCurrent(); // even explorer made re-calls to our own process. Don't use the one in the referencedata (static) object.
					IntPtr			token	= id.Token;

					// get token attributes
					long result;
					// Elevation type 2 (full) reports false. Type 3 (limited) reports true unless
					// the restrictions query succeeds, in which case it reports whether the result
					// is 0. Type 1 follows the same rule but reports false when that query fails.
					if( GetTokenWord(token,18/*TokenElevationType*/,out result) )
					{
						switch(result)
						{
							case 1: // default
								if( GetTokenWord(token,20/*TokenHasRestrictions*/,out result) )
									return result==0;
								return false;
							case 2: // full
								return false;
							case 3: // limited
								if( GetTokenWord(token,20/*TokenHasRestrictions*/,out result) )
									return result==0;
								return true;
						}
					}
				}
				catch {} // no object sharing: class Identifier and this class may have to be born simultaniously.
				// Any exception, a failed elevation query or an unlisted elevation type ends here
				// as false.
				return false;
			}
		}

		#endregion


		#region Token privilege check - HasPrivilege, SetPrivilege

		/// <summary>
		/// Returns true only if the privilege exists and appears in the current token's list. The
		/// out value enabled reports whether bit 2 is set on that entry.
		/// </summary>
		public static bool HasPrivilege(string privilege, out bool enabled)
		{
			long luid		= 0;
			enabled			= false;
			if( !LookupPrivilegeValue(null,privilege,ref luid) ) return false;

			IntPtr token	= WindowsIdentity.GetCurrent().Token;
			// The buffer is fixed at 32768 bytes; if the privilege list does not fit,
			// GetTokenInformation fails and the method returns false.
			byte[] buffer	= new byte[32768];
			int done		= 0;
			if( !GetTokenInformation(token,3,buffer,32768,ref done) ) return false;

			LuidAndAttributes[] attrs = DecodePrivileges(buffer,done);
			for(int i=0;i<attrs.Length;i++)
				if( attrs[i].LUID==luid )
				{
					if( (attrs[i].Flags&2u)!=0 ) enabled = true;
					return true;
				}
			return false;
		}

		/// <summary>
		/// Returns true at once when the privilege is already in the requested state. It returns
		/// false when the name is unknown, the token query fails or the token does not hold the
		/// privilege. Otherwise it returns the result of AdjustTokenPrivileges.
		/// </summary>
		public static bool SetPrivilege(string privilege, bool enable)
		{
			// get id
			long luid = 0;
			if( !LookupPrivilegeValue(null,privilege,ref luid) ) return false;

			// get current state
			IntPtr token	= WindowsIdentity.GetCurrent().Token;
			byte[] buffer	= new byte[32768];
			int		done	= 0;
			if( !GetTokenInformation(token,3/*"TokenPrivileges"*/,buffer,buffer.Length,ref done) ) return false;
			LuidAndAttributes[] attrs = DecodePrivileges(buffer,done);

			// search & process
			bool setsomething = false;
			for(int i=0; i<attrs.Length; i++) if( attrs[i].LUID==luid )
			{
				setsomething = true;
				if( (attrs[i].Flags&2)==2 )		// state 'enabled'
				{
					if( enable ) return true;	// 'enable' && 'enabled'
					attrs[i].Flags &= ~2u;		// switch bit off
					break;
				}
				else							// state 'disabled'
				{
					if( !enable ) return true;	// !'enable' && !'enabled' (.NET bit rep.)
					attrs[i].Flags |= 2;		// switch bit on
					break;
				}
			}

			// privilege or state not foune?
			if( !setsomething ) return false;

			// try to set
			byte[] data = LuidAndAttributes.ToSystemBuffer(attrs);
			// The whole list is written back with only the matching entry changed. Because
			// disableAll is false, each entry's flags are applied as given.
			return AdjustTokenPrivileges(token,false,data,buffer.Length,buffer,ref done);
		}

		#endregion
	}
}
