/*
 * Carries a lookup verdict together with a readable reason for it.
 */
using BellaVia.Common;

namespace BellaVia.DomainAccess
{
	public class BlockingResult
	{
		public AccessListResult Result { get; set; }
		public string Reason { get; set; }
	}
}
