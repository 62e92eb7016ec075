namespace Brimerel.Prometheus.Data.SharedMemory
{
	/// <summary>Win32 error codes that the memory mapped file checks</summary>
	internal static class Const
	{
		/// <summary>No error</summary>
		public const int SUCCESS=0;
		/// <summary>Not enough storage is available to process this command</summary>
		public const int ERROR_NOT_ENOUGH_MEMORY=8;
		/// <summary>Cannot create a file when that file already exists</summary>
		public const int ERROR_ALREADY_EXISTS=183;
		/// <summary>The paging file is too small for this operation to complete</summary>
		public const int ERROR_COMMITMENT_LIMIT=1455;
	}
}
