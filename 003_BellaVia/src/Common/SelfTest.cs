/*
 * Class holding a private string-to-string map of test results, with an empty constructor.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace BellaVia.Common {
	public class SelfTest {
		private Dictionary<string, string> testResults = new Dictionary<string, string> ();

		public SelfTest () {

		}
	}
}
