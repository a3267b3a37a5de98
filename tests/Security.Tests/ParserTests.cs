/*
 * Unit tests that call LogParser, ServiceMap and JunosConfig directly, without the command line.
 * Each connection key is "source|destination|port", and the assertions fix which end of each log
 * format becomes the source.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static EvriTec.Tests.TestLog;

namespace EvriTec.Tests
{
    public class ParserTests
    {
        [Fact]
        public void ParserBranches_StoreTheRightEndsAndPort()
        {
            var p = new LogParser(new ParseOptions());
            p.ParseLine(AsaDeny(0, "inside:10.0.0.7/50000", "outside:198.51.100.9/104"));
            p.ParseLine(AsaDeny(0, "outside:203.0.113.5/51000", "inside:10.0.0.5/445"));
            p.ParseLine(Day(0) + " fw01 %ASA-3-710003: TCP access denied by ACL from 192.0.2.77/4444 to outside:203.0.113.1/22");
            // This 710003 line has no from part, so its key starts with an empty source.
            p.ParseLine(Day(0) + " fw01 %ASA-3-710003: TCP access denied by ACL to inside:10.0.0.1/23");
            p.ParseLine(AsaBuilt(0, "inbound TCP", "inside:10.0.0.9/5555", "identity:10.0.0.1/22"));
            // For an outbound build the ends are swapped: the inside host after "to" becomes the
            // source, giving the same key as the deny on the first line.
            p.ParseLine(AsaBuilt(0, "outbound TCP", "outside:198.51.100.9/104", "inside:10.0.0.7/50001"));
            p.ParseLine(JnpDeny(0, "192.0.2.30/0", "10.0.0.8/2048", 1));
            // A session close counts as a Juniper line, making two together with the deny, yet it
            // adds to neither map.
            p.ParseLine(Day(0) + " srx01 RT_FLOW: RT_FLOW_SESSION_CLOSE: session closed TCP FIN: 10.0.0.8/50010->192.0.2.20/80 0x0 svc");

            Assert.Equal(new[] { "10.0.0.7|198.51.100.9|104", "203.0.113.5|10.0.0.5|445", "192.0.2.77|203.0.113.1|22",
                                 "|10.0.0.1|23", "192.0.2.30|10.0.0.8|icmp" }.OrderBy(k => k), p.Denied.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "10.0.0.7|198.51.100.9|104", "10.0.0.9|10.0.0.1|22" }.OrderBy(k => k), p.Allowed.Keys.OrderBy(k => k));
            Assert.Equal(6, p.Stats.AsaLines);
            Assert.Equal(2, p.Stats.JuniperLines);

            // Seen blocked and allowed at the same time: the allowed entry is flagged.
            p.MarkObsolete();
            Assert.True(p.Allowed["10.0.0.7|198.51.100.9|104"].Obsolete);
            Assert.False(p.Denied["10.0.0.7|198.51.100.9|104"].Obsolete);
        }

        [Fact]
        public void Classify_AtTheBucketEdges()
        {
            // Only the edges are checked: IDMS covers 4000 to 4099, RA covers 3389 to 3415 plus
            // 5900, and 70000, beyond the port range, falls to Others.
            Assert.Equal(Svc.IDMS, ServiceMap.Classify("4000"));
            Assert.Equal(Svc.IDMS, ServiceMap.Classify("4099"));
            Assert.Equal(Svc.Others, ServiceMap.Classify("4100"));
            Assert.Equal(Svc.RA, ServiceMap.Classify("3389"));
            Assert.Equal(Svc.RA, ServiceMap.Classify("3415"));
            Assert.Equal(Svc.Others, ServiceMap.Classify("3416"));
            Assert.Equal(Svc.RA, ServiceMap.Classify("5900"));
            Assert.Equal(Svc.ICMP, ServiceMap.Classify("icmp"));
            Assert.Equal(Svc.Others, ServiceMap.Classify("70000"));
        }

        [Fact]
        public void Cancel_StopsTheReaderAndKeepsWhatWasRead()
        {
            var p = new LogParser(new ParseOptions()) { CancelCheck = () => true };
            string line = AsaDeny(0, "outside:203.0.113.5/51000", "inside:10.0.0.5/445");
            var sb = new StringBuilder();
            for (int i = 0; i < 150000; i++) sb.AppendLine(line);

            Assert.Throws<OperationCanceledException>(() => p.ParseReader(new StringReader(sb.ToString())));
            // CancelCheck is true from the start, yet exactly 100000 of the 150000 lines are
            // counted before the throw.
            Assert.Equal(100000, p.Stats.Lines);
            // Lines read before the throw stay in the map, merged into one key with 100000 hits.
            Assert.Equal(100000, p.Denied.Values.Single().Hits);
        }

        [Fact]
        public void JunosConfig_KeepsNamedHostObjectsPerZone()
        {
            // NameFor skips both EARLY, which sits outside the zone block, and a name equal to its
            // own IP. Where one IP has two names, the first name wins, and the /24 object yields
            // no name.
            var cfg = JunosConfig.FromLines(new[] {
                "address EARLY 192.0.2.1/32;",
                "security-zone dmz {",
                "    address 192.0.2.1 192.0.2.1/32;",
                "    address 192.0.2.2 192.0.2.2/32;",
                "    address HOST_2 192.0.2.2/32;",
                "    address HOST_2B 192.0.2.2/32;",
                "    address NET 192.0.2.0/24;",
            });

            Assert.Null(cfg.NameFor("dmz", "192.0.2.1"));
            Assert.Equal("HOST_2", cfg.NameFor("dmz", "192.0.2.2"));
            Assert.Null(cfg.NameFor("dmz", "192.0.2.0"));
            Assert.Equal(2, cfg.ZoneCount("dmz"));
            Assert.Equal(0, cfg.ZoneCount("trust"));
        }
    }
}
