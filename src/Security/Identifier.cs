/*
 * Resolves an account name to its Windows security identifier, returning null when the name is not
 * valid for translation or cannot be mapped.
 */
using System.Security.Principal;

namespace Brimerel.Prometheus.Security
{
	/// <summary>
	/// Utility Class for security identifiers (and account names).
	/// </summary>
	public class Identifier
	{
		private Identifier()
		{
		}

		public static SecurityIdentifier Get(string userName)
		{
			NTAccount account = new NTAccount(userName);
			if( account==null ) return null;
			if( !account.IsValidTargetType(typeof(SecurityIdentifier)) )
				return null;
			try
			{
				// Translate throws for names it cannot resolve, and the catch turns any such
				// failure into a null result.
				return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
			}
			catch
			{
				return null;
			}
		}
	}
}
