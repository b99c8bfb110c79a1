/*
 * Scores a domain name for risk and blocks it when the score reaches a configurable threshold.
 * GetRiskScore cuts the name down to its last two labels, or three when the second-to-last is a
 * generic label such as co. It then adds points for a listed suffix and for dashes, rare letters
 * and digits in the leading label. When those points plus the most the DNS test can add could
 * reach the threshold, it also adds points if the given DNS server reports no MX records.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using BellaVia.Net.Dns;

namespace BellaVia.DomainAccess
{
	public class DynamicBlocker
	{
		static string infrequentChars = "qjzx";
		static string[] highRiskTldsClass0 = { "su", "tp", "kp", "onion" };
		static string[] highRiskTldsClass1 = { "no-ip.com", "no-ip.org", "no-ip.biz", "no-ip.info", "no-ip.net", "noip.me", "dyndns.org", "hopto.org", "myftp.org", "myvnc.com", "myftp.biz", "disqus.com" };
		static string[] highRiskTldsClass2 = { "ru", "tk", "in", "ml", "cf", "gp", "ga", "ee", "ma", "am", "ge", "my", "pk", "tr", "ro", "hu", "bg", "by", "ps", "gg", "gq" };
		static string[] highRiskTldsClass3 = { "pl", "ua", "cn", "kz", "sk", "cl", "tc", "tw", "mobi", "name", "me", "ws", "cc", "vn", "br", "co", "so", "lt", "gr", "kr", "ir", "ie", "fi", "ns", "cx", "ae", "io", "sg", "as", "tv", "st", "es", "pw", "nu", "to", "bz", "xyz" };
		static string[] genericSecondLevelLabels = { "co", "com", "org", "gov", "net" };

		const int MAX_SCORE_ONLINE_ZONE_TEST = 2;

		/// <summary>
		/// Zero turns the blocker off, and IsBlocked then returns false without scoring.
		/// </summary>
		int riskThreshold = 0;

		public DynamicBlocker(Common.DynamicBlockerSensitivityThreshold riskThreshold)
		{
			this.riskThreshold = (int)riskThreshold;
		}

		public void SetRiskThreshold(Common.DynamicBlockerSensitivityThreshold riskThreshold)
		{
			this.riskThreshold = (int)riskThreshold;
		}

		public Boolean IsBlocked(String url, IPAddress myDnsServer)
		{
			if (riskThreshold == 0)
				return false;

			// Names ending in .arpa, such as reverse lookups, are never blocked.
			if (url.EndsWith(".arpa"))
				return false;
			var rs = GetRiskScore(url, myDnsServer);
			if (rs >= riskThreshold)
				Common.Logger.Log(Common.LogLevel.TRACE, this, "GetRiskScore", "Blocked domain " + Common.GenericMethods.GetDomainPseudonym(url) + ", scored " + rs);
			return rs >= riskThreshold;
		}

		/// <summary>
		/// Caculates the likelyhood that the domain is harmful given the URL specified.
		/// </summary>
		/// <param name="url"></param>
		/// <param name="myDnsServer"></param>
		/// <returns></returns>
		public int GetRiskScore(String url, IPAddress myDnsServer)
		{
			var score = 0;

			var relevantLabels = getRelevantLabels(url.ToLower());

			score += riskScoreDomainName(relevantLabels);
			// With threshold 5, a name score of 3 still triggers the query (3 + 2 >= 5) but a
			// score of 2 does not, which saves a network round trip; a null server also skips it.
			if ((score + MAX_SCORE_ONLINE_ZONE_TEST >= riskThreshold) && myDnsServer != null)
			{
				score += riskScoreOnlineZoneInfo(relevantLabels, myDnsServer);
			}

			return score;
		}

		private int riskScoreDomainName(String domainToCheck)
		{
			int rs = 0;

			// Example: "free-gift-card-x.tk" has first label "free-gift-card-x". The tk suffix
			// gives 3, three dashes give 2, a single x gives nothing and having no digits gives
			// nothing, for a total of 5.
			var firstLabel = domainToCheck.Split('.').First();
			var dashes = firstLabel.Count(i => i == '-');
			var infreqChars = firstLabel.Count(i => infrequentChars.Contains(i));
			var numericVal = getNumbersInText(firstLabel);

			// The leading dot makes a suffix match only at a label boundary, so "su" matches
			// "a.su" but not "asu".
			if (highRiskTldsClass0.Any(i => ("." + domainToCheck).EndsWith("." + i)))
				rs += 5;
			else if (highRiskTldsClass1.Any(i => ("." + domainToCheck).EndsWith("." + i)))
				rs += 4;
			else if (highRiskTldsClass2.Any(i => ("." + domainToCheck).EndsWith("." + i)))
				rs += 3;
			else if (highRiskTldsClass3.Any(i => ("." + domainToCheck).EndsWith("." + i)))
				rs += 1;

			if (dashes >= 4)
				rs += 3;
			else if (dashes >= 3)
				rs += 2;
			else if (dashes >= 2)
				rs += 1;

			if (infreqChars >= 4)
				rs += 3;
			else if (infreqChars >= 3)
				rs += 2;
			else if (infreqChars >= 2)
				rs += 1;

			if (numericVal >= 4)
				rs += 4;
			else if (numericVal >= 3)
				rs += 3;
			else if (numericVal >= 1)
				rs += 2;

			return rs;
		}

		private static String getRelevantLabels(String url)
		{
			if (url.Contains('.'))
			{
				String[] urlParts = url.Split('.');
				if (urlParts.Count() > 2)
				{
					if (genericSecondLevelLabels.Contains(urlParts[urlParts.Count() - 2]))
						return urlParts[urlParts.Count() - 3] + "." + urlParts[urlParts.Count() - 2] + "." + urlParts[urlParts.Count() - 1];
					else
						return urlParts[urlParts.Count() - 2] + "." + urlParts[urlParts.Count() - 1];
				}
			}

			return url;
		}

		/// <summary>
		/// Returns a number indicating how many characters are numbers in the given string.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		private static int getNumbersInText(String s)
		{
			// The listed substrings are removed before counting, so "abc2019x" becomes "abc9x" and
			// counts 1.
			return s.Replace("200", "").Replace("201", "").Replace("202", "").Replace("203", "").Replace("365", "").Replace("360", "").Replace("247", "").Replace("24", "").Replace("3d", "").Count(i => Char.IsNumber(i));
		}

		private int riskScoreOnlineZoneInfo(string domainToCheck, IPAddress myDnsServer)
		{
			int rs = 0;
			DnsClient dnsClient = new DnsClient(myDnsServer, 2000);

			if (getMxRecords(domainToCheck, dnsClient) == 0)
			{
				// Adds 2, the amount GetRiskScore assumes as this test's maximum through
				// MAX_SCORE_ONLINE_ZONE_TEST.
				rs += 2;
			}

			return rs;
		}

		private static int getMxRecords(string domainToCheck, DnsClient dnsClient)
		{
			var response = dnsClient.Resolve(domainToCheck, RecordType.Mx, RecordClass.INet);
			// A null response or NXDOMAIN counts as zero records, so failed lookups add risk as
			// well.
			if (response != null && response.ReturnCode != ReturnCode.NxDomain)
				return response.AnswerRecords.Count;
			else
				return 0;
		}
	}
}
