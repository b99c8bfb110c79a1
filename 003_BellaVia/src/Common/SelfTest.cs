using System.Collections.Generic;
using System.Net.NetworkInformation;
using BellaVia.DomainFiltering;
using BellaVia.Net.Dns.Protocol;

namespace BellaVia.Common {
	public class SelfTest {
		private Dictionary<string, string> testResults = new Dictionary<string, string> ();

		public SelfTest () {

		}
	}
}
