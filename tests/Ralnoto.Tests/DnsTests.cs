/*
 * Tests the DNS side of the program against the resolver at TestEnvironment.Upstream and one that
 * gives no answer at TestEnvironment.Silent. The wrapper tests drive DnsServerWrapper over UDP and
 * TCP on port 53. They cover blocking through an access list saved to disk, forwarding, caching
 * shared by the IPv4 and IPv6 listeners, reply size limits and failure counting after the resolver
 * is swapped. Other tests build wire bytes by hand with nameBytes to check DnsMessage parsing and
 * encoding, use DnsServerCache directly for expiry, size limits and refresh, and score names with
 * DynamicBlocker. Each wrapper test stops its server in a finally block so port 53 is free for the
 * next test.
 */
using BellaVia.Common;
using BellaVia.DomainAccess;
using BellaVia.Net.Dns;
using BellaVia.Net.Dns.Cache;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Ralnoto.Tests
{
    public class DnsTests
    {
        /// <summary>
        /// Encodes a dotted name as DNS labels: each label's length byte, then its ASCII bytes,
        /// then a closing zero byte. For example, "a.test" gives 1,'a',4,'t','e','s','t',0, which
        /// is eight bytes. No compression is used, so the result is what a name written out in full
        /// looks like on the wire.
        /// </summary>
        private static byte[] nameBytes(string name)
        {
            List<byte> bytes = new List<byte>();
            foreach (string label in name.Split('.'))
            {
                bytes.Add((byte)label.Length);
                bytes.AddRange(Encoding.ASCII.GetBytes(label));
            }
            bytes.Add(0);
            return bytes.ToArray();
        }

        private static DnsMessage answer(string name, int timeToLive)
        {
            DnsMessage message = new DnsMessage();
            message.Questions.Add(new DnsQuestion(name, RecordType.A, RecordClass.INet));
            message.AnswerRecords.Add(new DnsRecord(name, RecordType.A, RecordClass.INet, timeToLive, new byte[] { 127, 0, 0, 10 }));
            return message;
        }

        /// <summary>
        /// Sends one query over DNS over TCP, where each message is preceded by its length as two
        /// big-endian bytes. For example, a 300-byte message gets the prefix 1, 44. The reply is
        /// read the same way: two length bytes, then exactly that many bytes, which are handed to
        /// DnsMessage.Parse.
        /// </summary>
        private static DnsMessage queryTcp(IPAddress server, DnsMessage query)
        {
            using (TcpClient client = new TcpClient(server.AddressFamily))
            {
                client.Connect(server, 53);
                NetworkStream stream = client.GetStream();
                byte[] data = query.Encode();
                // The high byte goes first; the byte cast keeps only the low eight bits of the
                // length.
                stream.Write(new byte[] { (byte)(data.Length >> 8), (byte)data.Length }, 0, 2);
                stream.Write(data, 0, data.Length);
                BinaryReader reader = new BinaryReader(stream);
                byte[] length = reader.ReadBytes(2);
                // Shifting the first byte left by eight and OR-ing in the second rebuilds the
                // reply length, so 0x01 0x2C becomes 300.
                return DnsMessage.Parse(reader.ReadBytes((length[0] << 8) | length[1]));
            }
        }

        [Fact]
        public void WrapperBlocksForwardsCachesAndFails()
        {
            TestEnvironment.Reset();
            // The "*malware.test" pattern must be saved to disk before LoadAccessLists reads
            // MY_LIST, or the first lookup below would be forwarded instead of blocked.
            AccessList myList = new AccessList(Constants.MY_LIST);
            myList.BlockListSearchStrings.Add("*malware.test");
            myList.SaveList();
            DomainAccessManager manager = new DomainAccessManager(DynamicBlockerSensitivityThreshold.Disabled);
            manager.LoadAccessLists(new List<AccessListInfo> { Constants.MY_LIST });
            // The wrapper forwards to TestEnvironment.Upstream alone until SetUpstreamResolvers
            // swaps it further down.
            DnsServerWrapper wrapper = new DnsServerWrapper(manager, new List<IPAddress> { TestEnvironment.Upstream }, 100, 2, 1, 8, 1, 2000);
            bool excessFailures = false;
            // The handler only records that the event fired, so the test can tell which failure in
            // a row raises it.
            wrapper.ExcessFailedQueriesEvent += () => excessFailures = true;
            Assert.True(wrapper.StartServer());
            try
            {
                DnsClient client = new DnsClient(IPAddress.Loopback, 2000);

                // A blocked name gets NxDomain from the wrapper itself, with the client's question
                // echoed back, and QueriesBlocked rises by one.
                DnsMessage blocked = client.Resolve("www.malware.test", RecordType.A, RecordClass.INet);
                Assert.Equal(ReturnCode.NxDomain, blocked.ReturnCode);
                Assert.Equal("www.malware.test", Assert.Single(blocked.Questions).Name);
                Assert.Equal(1, wrapper.QueriesBlocked);

                // This name is not matched by the block list, so it is forwarded upstream and its
                // answer is cached.
                DnsMessage allowed = client.Resolve("www.allowed.test", RecordType.A, RecordClass.INet);
                Assert.Equal(ReturnCode.NoError, allowed.ReturnCode);
                Assert.Equal(IPAddress.Parse("127.0.0.10"), new IPAddress(Assert.Single(allowed.AnswerRecords).Data));

                // The same question on the IPv6 server comes from the cache.
                Assert.NotNull(new DnsClient(IPAddress.IPv6Loopback, 2000).Resolve("www.allowed.test", RecordType.A, RecordClass.INet));
                // Only the IPv6 query is answered from the cache, which shows that both loopback
                // listeners share one cache.
                Assert.Equal(1, wrapper.QueriesAnsweredFromCache);

                // Over TCP, with the client's ID.
                DnsMessage query = new DnsMessage { TransactionID = 0x1234, IsQuery = true, IsRecursionDesired = true };
                query.Questions.Add(new DnsQuestion("allowed.test", RecordType.Mx, RecordClass.INet));
                // The reply carrying 0x1234 shows the wrapper answers with the client's
                // transaction ID.
                DnsMessage overTcp = queryTcp(IPAddress.Loopback, query);
                Assert.Equal(0x1234, overTcp.TransactionID);
                // The MX data is the preference 0,10 followed by the target name written out in
                // full, in nameBytes form, with no compression pointers.
                Assert.Equal(new byte[] { 0, 10 }.Concat(nameBytes("mail.allowed.test")), Assert.Single(overTcp.AnswerRecords).Data);

                // A datagram that does not parse gets no answer.
                using (UdpClient junk = new UdpClient(AddressFamily.InterNetwork))
                {
                    junk.Client.ReceiveTimeout = 300;
                    // Three bytes are shorter than the twelve-byte DNS header. No reply comes, so
                    // the receive times out after 300 ms and throws SocketException.
                    junk.Send(new byte[] { 1, 2, 3 }, 3, new IPEndPoint(IPAddress.Loopback, 53));
                    IPEndPoint remote = null;
                    Assert.Throws<SocketException>(() => junk.Receive(ref remote));
                }

                // TestEnvironment.Silent gives no answer, and "mail.allowed.test" with type A is
                // not in the cache, so the query fails upstream and the client gets ServerFailure.
                wrapper.SetUpstreamResolvers(new List<IPAddress> { TestEnvironment.Silent });
                Assert.Equal(ReturnCode.ServerFailure, client.Resolve("mail.allowed.test", RecordType.A, RecordClass.INet).ReturnCode);
                Assert.Equal(1, wrapper.FailedConsecutiveQueries);
                // More failures in a row than allowed ask for new resolvers.
                client.Resolve("mail.allowed.test", RecordType.A, RecordClass.INet);
                Assert.False(excessFailures);
                client.Resolve("mail.allowed.test", RecordType.A, RecordClass.INet);
                Assert.True(excessFailures);
                // The lookup log still holds the blocked name from the start of the test, with its
                // Blocked flag set.
                Assert.Contains(wrapper.GetLookupResults(), i => i.DomainName == "www.malware.test" && i.Blocked);
            }
            finally
            {
                // Stopping in finally frees port 53 even when an assertion fails, since the next
                // wrapper test binds it again.
                wrapper.StopServer();
            }
        }

        [Fact]
        public void LargeAnswerComesWholeOverUdpThenTcp()
        {
            // No access list is loaded here, so this test covers only forwarding and reply size.
            DnsServerWrapper wrapper = new DnsServerWrapper(new DomainAccessManager(DynamicBlockerSensitivityThreshold.Disabled), new List<IPAddress> { TestEnvironment.Upstream }, 100, 2, 1, 8, 3, 2000);
            Assert.True(wrapper.StartServer());
            try
            {
                // The stand-in's TXT record holds three strings of 200 bytes.
                DnsMessage whole = new DnsClient(IPAddress.Loopback, 2000).Resolve("large.allowed.test", (RecordType)16, RecordClass.INet);
                Assert.False(whole.IsTruncated);
                // Each of the three strings carries a length byte before its 200 bytes: 3 × (1 +
                // 200) = 603 bytes of record data, and DnsClient receives them whole.
                Assert.Equal(603, Assert.Single(whole.AnswerRecords).Data.Length);

                // Over UDP a plain query gets only what fits in 512 bytes, with TC set; one whose
                // OPT record offers more gets it all.
                DnsMessage query = new DnsMessage { TransactionID = 7, IsQuery = true, IsRecursionDesired = true };
                query.Questions.Add(new DnsQuestion("large.allowed.test", (RecordType)16, RecordClass.INet));
                using (UdpClient udp = new UdpClient(AddressFamily.InterNetwork))
                {
                    udp.Client.ReceiveTimeout = 2000;
                    // Connect fixes the peer, so Send needs no endpoint and the socket only
                    // accepts datagrams from loopback port 53.
                    udp.Connect(IPAddress.Loopback, 53);
                    IPEndPoint remote = null;
                    // With no OPT record, the reply must fit the classic 512-byte UDP limit. The
                    // 603 data bytes cannot fit, so the wrapper sends a reply with TC set and no
                    // answer records, which tells the client to retry over TCP.
                    udp.Send(query.Encode(), query.Encode().Length);
                    DnsMessage truncated = DnsMessage.Parse(udp.Receive(ref remote));
                    Assert.True(truncated.IsTruncated);
                    Assert.Empty(truncated.AnswerRecords);

                    // In an EDNS(0) OPT record, the class field carries the largest UDP payload
                    // the sender accepts, here 1232 bytes, and the TTL field holds extended flags,
                    // here 0. The same query now gets the whole 603-byte record over UDP.
                    query.AdditionalRecords.Add(new DnsRecord("", RecordType.Opt, (RecordClass)1232, 0, new byte[0]));
                    udp.Send(query.Encode(), query.Encode().Length);
                    DnsMessage withOpt = DnsMessage.Parse(udp.Receive(ref remote));
                    Assert.False(withOpt.IsTruncated);
                    Assert.Equal(603, Assert.Single(withOpt.AnswerRecords).Data.Length);
                }
            }
            finally
            {
                wrapper.StopServer();
            }
        }

        [Fact]
        public void CompressedNamesAreReadAndWrittenBack()
        {
            // The first twelve bytes are the header: ID 0x1234, flags 0x81 0x80 (response,
            // recursion desired, recursion available), one question, one answer, and no authority
            // or additional records. The question's name therefore starts at offset 12 and is
            // followed by type 15 (MX) and class 1 (IN).
            byte[] wire = new byte[] { 0x12, 0x34, 0x81, 0x80, 0, 1, 0, 1, 0, 0, 0, 0 }
                .Concat(nameBytes("allowed.test")).Concat(new byte[] { 0, 15, 0, 1 })
                // The answer's name and the end of its MX target point back to the question.
                .Concat(new byte[] { 0xC0, 12, 0, 15, 0, 1, 0, 0, 0, 60, 0, 9, 0, 10, 4, (byte)'m', (byte)'a', (byte)'i', (byte)'l', 0xC0, 12 }).ToArray();
            // The answer on the wire is the pointer 0xC0 12, type 15, class 1, TTL 60 and nine
            // data bytes: preference 0,10, the label "mail", and another pointer to offset 12.
            // mxData is what the parser must produce instead: 2 + 19 = 21 bytes with the target
            // spelled out.
            byte[] mxData = new byte[] { 0, 10 }.Concat(nameBytes("mail.allowed.test")).ToArray();

            // Parse must follow both pointers. A first byte with its top two bits set marks a
            // two-byte pointer whose remaining 14 bits give the offset, here 12.
            DnsMessage message = DnsMessage.Parse(wire);

            Assert.Equal(0x1234, message.TransactionID);
            Assert.False(message.IsQuery);
            // Both flags come from the 0x81 0x80 header bytes.
            Assert.True(message.IsRecursionDesired && message.IsRecursionAllowed);
            DnsRecord mx = Assert.Single(message.AnswerRecords);
            Assert.Equal("allowed.test", mx.Name);
            Assert.Equal(60, mx.TimeToLive);
            Assert.Equal(mxData, mx.Data);
            // The answer's name is compressed again; its data is written out in full.
            Assert.Equal(wire.Length - 9 + mxData.Length, message.Encode().Length);

            // The record's data holds the full target name rather than pointers into the first
            // message, so it stays correct in a message whose offset 12 holds a different name.
            DnsMessage other = new DnsMessage();
            other.Questions.Add(new DnsQuestion("www.other.test", RecordType.Mx, RecordClass.INet));
            other.AnswerRecords.Add(mx);
            DnsMessage reread = DnsMessage.Parse(other.Encode());
            Assert.Equal("www.other.test", reread.Questions[0].Name);
            Assert.Equal("allowed.test", reread.AnswerRecords[0].Name);
            Assert.Equal(mxData, reread.AnswerRecords[0].Data);

            // Dropping the last byte leaves the declared nine data bytes one short, so Parse must
            // throw FormatException rather than read past the buffer.
            Assert.Throws<FormatException>(() => DnsMessage.Parse(wire.Take(wire.Length - 1).ToArray()));
            // This message has one question whose name is the pointer 0xC0 12, which points to its
            // own offset 12. Following it would loop forever, so Parse must reject it with
            // FormatException.
            Assert.Throws<FormatException>(() => DnsMessage.Parse(new byte[] { 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 1, 0, 1 }));
        }

        [Fact]
        public void CacheEntriesLiveForTheirTimeToLive()
        {
            DnsServerCache cache = new DnsServerCache(10, 0);
            DnsQuestion question = new DnsQuestion("a.test", RecordType.A, RecordClass.INet);
            // A one-second TTL means this entry has expired by the time of the 1100 ms sleep
            // below.
            cache.Add(question, answer("a.test", 1));
            DnsQuestion negativeQuestion = new DnsQuestion("none.test", RecordType.A, RecordClass.INet);
            DnsMessage negative = new DnsMessage { ReturnCode = ReturnCode.NxDomain };
            // The SOA data holds the primary server and mailbox names, four 32-bit fields left at
            // zero, and then the minimum field of 60. The negative answer built from it is still
            // found after the sleep that drops the one-second entry.
            byte[] soaData = nameBytes("ns.test").Concat(nameBytes("admin.test")).Concat(new byte[16]).Concat(new byte[] { 0, 0, 0, 60 }).ToArray();
            negative.AuthorityRecords.Add(new DnsRecord("test", RecordType.Soa, RecordClass.INet, 3600, soaData));
            cache.Add(negativeQuestion, negative);
            DnsQuestion noSoaQuestion = new DnsQuestion("nosoa.test", RecordType.A, RecordClass.INet);
            // An NxDomain reply with no SOA record is not kept: Get returns null for it below.
            cache.Add(noSoaQuestion, new DnsMessage { ReturnCode = ReturnCode.NxDomain });

            // The upper-case name still hits, so names are compared without regard to case. Asking
            // for AAAA misses, so the record type is part of the key.
            Assert.NotNull(cache.Get(new DnsQuestion("A.TEST", RecordType.A, RecordClass.INet)));
            Assert.Null(cache.Get(new DnsQuestion("a.test", RecordType.Aaaa, RecordClass.INet)));
            Assert.Null(cache.Get(noSoaQuestion));
            Thread.Sleep(1100);
            // The 1100 ms sleep outlasts the one-second positive entry but not the negative one.
            Assert.Null(cache.Get(question));
            Assert.Equal(ReturnCode.NxDomain, cache.Get(negativeQuestion).GetOriginalAnswer().ReturnCode);
        }

        [Fact]
        public void CachedRepliesKeepTheirOwnIDs()
        {
            DnsServerCache cache = new DnsServerCache(10, 0);
            DnsQuestion question = new DnsQuestion("a.test", RecordType.A, RecordClass.INet);
            cache.Add(question, answer("a.test", 60));

            // The wrapper writes each client's ID into the cached answer it sends.
            DnsMessage first = cache.Get(question).GetOriginalAnswer();
            first.TransactionID = 1;
            // Each GetOriginalAnswer call returns its own message. The first message's ID is still
            // 1 after the second is set to 2, and the record data is unchanged.
            DnsMessage second = cache.Get(question).GetOriginalAnswer();
            second.TransactionID = 2;

            Assert.Equal(1, first.TransactionID);
            Assert.Equal(new byte[] { 127, 0, 0, 10 }, second.AnswerRecords[0].Data);
        }

        [Fact]
        public void CacheSizeDropsLeastAsked()
        {
            // The cache has room for two entries. Entry a is asked for once before c arrives and b
            // is never asked for, so adding c evicts b.
            DnsServerCache cache = new DnsServerCache(2, 0);
            DnsQuestion a = new DnsQuestion("a.test", RecordType.A, RecordClass.INet);
            DnsQuestion b = new DnsQuestion("b.test", RecordType.A, RecordClass.INet);
            DnsQuestion c = new DnsQuestion("c.test", RecordType.A, RecordClass.INet);
            cache.Add(a, answer("a.test", 60));
            cache.Add(b, answer("b.test", 60));
            cache.Get(a);
            cache.Add(c, answer("c.test", 60));

            Assert.NotNull(cache.Get(a));
            Assert.Null(cache.Get(b));
            Assert.NotNull(cache.Get(c));

            // With a size of zero, Add keeps nothing.
            DnsServerCache none = new DnsServerCache(0, 0);
            none.Add(a, answer("a.test", 60));
            Assert.Null(none.Get(a));
        }

        [Fact]
        public void CacheMaintenanceRefreshesMostAsked()
        {
            DnsServerCache cache = new DnsServerCache(10, 1);
            DnsQuestion asked = new DnsQuestion("www.allowed.test", RecordType.A, RecordClass.INet);
            DnsQuestion unasked = new DnsQuestion("allowed.test", RecordType.A, RecordClass.INet);
            // Both entries expire after one second unless maintenance replaces them.
            cache.Add(asked, answer("www.allowed.test", 1));
            cache.Add(unasked, answer("allowed.test", 1));
            cache.Get(asked);

            // Maintenance re-asks the resolver, through the given client, only for the entry that
            // was asked for. After the sleep, that entry survives with the resolver's 60-second
            // TTL, while the unasked entry has expired.
            cache.DoMaintenance(300, new DnsClient(TestEnvironment.Upstream, 2000));
            Thread.Sleep(1100);

            // The stand-in answers with a TTL of 60.
            Assert.Equal(60, cache.Get(asked).GetOriginalAnswer().AnswerRecords[0].TimeToLive);
            Assert.Null(cache.Get(unasked));
        }

        [Fact]
        public void DynamicBlockerScoresWithAndWithoutMxCheck()
        {
            // With High sensitivity, the score of 5 below is enough for IsBlocked to return true.
            DynamicBlocker blocker = new DynamicBlocker(DynamicBlockerSensitivityThreshold.High);

            // Two digits (2) and a class 2 TLD (3); the stand-in has no MX for it (2 more).
            Assert.Equal(5, blocker.GetRiskScore("x1-y2.tk", null));
            // Passing a resolver adds the MX check; passing null skips it.
            Assert.Equal(7, blocker.GetRiskScore("x1-y2.tk", TestEnvironment.Upstream));
            // The stand-in has an MX for this one.
            Assert.Equal(5, blocker.GetRiskScore("mail2go.ru", TestEnvironment.Upstream));
            // This name scores zero even with the MX check.
            Assert.Equal(0, new DynamicBlocker(DynamicBlockerSensitivityThreshold.Low).GetRiskScore("example.test", TestEnvironment.Upstream));

            Assert.True(blocker.IsBlocked("x1-y2.tk", null));
            // With Disabled sensitivity, the same name with a score of 5 is not blocked.
            Assert.False(new DynamicBlocker(DynamicBlockerSensitivityThreshold.Disabled).IsBlocked("x1-y2.tk", null));
        }
    }
}
