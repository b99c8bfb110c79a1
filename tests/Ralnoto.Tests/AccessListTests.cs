/*
 * Round-trip and matching tests for AccessList and DomainAccessManager. Rules go in as search
 * strings (wildcard patterns) or as hashed names filed by label count. The asserts pin down three
 * things: saving then loading keeps every collection, exemption wins over block, and which name
 * forms each kind of rule catches. The last test saves two lists to disk and checks that the
 * manager loads and consults only the enabled one.
 */
using BellaVia.Common;
using BellaVia.DomainAccess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Ralnoto.Tests
{
    public class AccessListTests
    {
        /// <summary>
        /// Shared by the tests below. Each test builds its own AccessList over it, so rules never
        /// carry from one test to another.
        /// </summary>
        private static AccessListInfo testList = new AccessListInfo("t-1", "Test list", true, 0);

        /// <summary>
        /// Builds a hash rule the way the list is expected to hash a name: SHA-1 over the ASCII
        /// bytes of Constants.DOMAIN_HASH_KEY followed by the name, then Base64.
        /// </summary>
        private static string hash(string name)
        {
            return Convert.ToBase64String(new SHA1Managed().ComputeHash(Encoding.ASCII.GetBytes(Constants.DOMAIN_HASH_KEY + name)));
        }

        [Fact]
        public void SavedListLoadsBack()
        {
            TestEnvironment.Reset();
            AccessList list = new AccessList(testList);
            // Every kind of collection is filled, so the reload below checks each one, the version
            // included.
            list.Version = 4;
            list.BlockListSearchStrings.Add("*ads*");
            list.ExemptionListSearchStrings.Add("good.test");
            list.BlockListHashes[2] = new HashSet<string> { hash("malware.test") };
            list.ExemptionListHashes[3] = new HashSet<string> { hash("www.malware.test") };
            // SaveList reports success as true; the file it writes is the one the reload reads.
            Assert.True(list.SaveList());

            // A fresh instance over the same list info starts empty, so anything it holds after
            // LoadList came from the file.
            AccessList loaded = new AccessList(testList);
            Assert.True(loaded.LoadList());

            Assert.Equal(4, loaded.Version);
            Assert.Equal(list.BlockListSearchStrings, loaded.BlockListSearchStrings);
            Assert.Equal(list.ExemptionListSearchStrings, loaded.ExemptionListSearchStrings);
            Assert.Equal(list.BlockListHashes[2], loaded.BlockListHashes[2]);
            Assert.Equal(list.ExemptionListHashes[3], loaded.ExemptionListHashes[3]);

            // A file of another layout version is refused and leaves the list empty.
            File.WriteAllText(AccessList.GetListPath(testList.ListID), "2;4\n1;0;ads\n");
            // The refused load must also clear what the earlier load filled, as the next assert
            // shows.
            Assert.False(loaded.LoadList());
            Assert.Empty(loaded.BlockListSearchStrings);
        }

        [Fact]
        public void ExemptionBeatsBlock()
        {
            AccessList list = new AccessList(testList);
            list.BlockListSearchStrings.Add("*example.test");
            list.ExemptionListSearchStrings.Add("good.example.test");

            // The name matches both the block pattern "*example.test" and the exemption, and the
            // exemption decides.
            Assert.Equal(AccessListResult.Exempt, list.IsListed("good.example.test"));
            Assert.Equal(AccessListResult.Blocked, list.IsListed("bad.example.test"));
            Assert.Equal(AccessListResult.NotListed, list.IsListed("example.org"));
            // Three lookups (Exempt, Blocked, NotListed) leave a hit count of one.
            Assert.Equal(1, list.GetListHits());
        }

        [Fact]
        public void SearchStringForms()
        {
            AccessList list = new AccessList(testList);
            list.BlockListSearchStrings.UnionWith(new[] { "*ads*", "track*", "*.metrics.test", "exact.test" });

            Assert.Equal(AccessListResult.Blocked, list.IsListed("my-ads-server.test"));
            Assert.Equal(AccessListResult.Blocked, list.IsListed("tracker.example"));
            Assert.Equal(AccessListResult.Blocked, list.IsListed("eu.metrics.test"));
            Assert.Equal(AccessListResult.Blocked, list.IsListed("exact.test"));
            // A pattern with no star matches the whole name only, so a subdomain of "exact.test"
            // is not caught.
            Assert.Equal(AccessListResult.NotListed, list.IsListed("www.exact.test"));
            // "track*" only matches at the start, so "mytrack.example" misses.
            Assert.Equal(AccessListResult.NotListed, list.IsListed("mytrack.example"));
            // "*.metrics.test" needs the dot before "metrics", which the bare "metrics.test"
            // lacks.
            Assert.Equal(AccessListResult.NotListed, list.IsListed("metrics.test"));

            // A lone "*" is both a prefix and a suffix wildcard, and matches every name.
            AccessList all = new AccessList(testList);
            all.BlockListSearchStrings.Add("*");
            Assert.Equal(AccessListResult.Blocked, all.IsListed("any.example"));
        }

        [Fact]
        public void HashRulesMatchByLabelCount()
        {
            AccessList list = new AccessList(testList);
            list.BlockListHashes[2] = new HashSet<string> { hash("malware.test") };
            AccessList wrongCount = new AccessList(testList);
            wrongCount.BlockListHashes[3] = new HashSet<string> { hash("malware.test") };

            Assert.Equal(AccessListResult.Blocked, list.IsListed("malware.test"));
            Assert.Equal(AccessListResult.Blocked, list.IsListed("www.malware.test"));
            // Here the last two labels are "test.example", whose hash is not in the set.
            Assert.Equal(AccessListResult.NotListed, list.IsListed("malware.test.example"));
            Assert.Equal(AccessListResult.NotListed, wrongCount.IsListed("www.malware.test"));

            // The DNS server's listener threads look names up in the same list at once.
            Assert.All(Enumerable.Range(0, 2000).AsParallel().Select(i => list.IsListed("www.malware.test")).ToList(), i => Assert.Equal(AccessListResult.Blocked, i));
        }

        [Fact]
        public void ManagerLoadsEnabledListsOnly()
        {
            TestEnvironment.Reset();
            AccessListInfo enabled = new AccessListInfo("on", "Enabled list", true, 0);
            AccessListInfo disabled = new AccessListInfo("off", "Disabled list", false, 0);
            AccessList enabledList = new AccessList(enabled);
            enabledList.BlockListSearchStrings.Add("*on.test");
            enabledList.SaveList();
            AccessList disabledList = new AccessList(disabled);
            disabledList.BlockListSearchStrings.Add("*off.test");
            disabledList.SaveList();

            // Both lists are saved to disk before the manager loads them. A miss on "off.test" can
            // therefore only come from the disabled flag.
            DomainAccessManager manager = new DomainAccessManager(DynamicBlockerSensitivityThreshold.Disabled);
            manager.LoadAccessLists(new List<AccessListInfo> { enabled, disabled });

            BlockingResult blocked = manager.IsBlocked("www.on.test", null);
            Assert.Equal(AccessListResult.Blocked, blocked.Result);
            // The reason names the list that matched, by its display name.
            Assert.Equal("Listed in Enabled list", blocked.Reason);
            Assert.Equal(AccessListResult.NotListed, manager.IsBlocked("www.off.test", null).Result);
        }
    }
}
