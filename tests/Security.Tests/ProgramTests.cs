/*
 * End-to-end tests that write temporary logs, call Program.Main through TestLog.Run and compare
 * the captured standard output and error. The report tests check headings, hit counts and totals.
 * The rules tests compare the whole output, so any change in spacing or order breaks them.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;
using static EvriTec.Tests.TestLog;

namespace EvriTec.Tests
{
    // These swap Console output, so they share one collection and never run in parallel.
    [Collection("Console")]
    public class ProgramTests
    {
        [Fact]
        public void Report_ListsBlockedAndAllowedByService()
        {
            // Four ASA lines, two Juniper lines and one in neither format; the last is counted as
            // a line and otherwise ignored.
            string log = Write(
                AsaDeny(0, "outside:203.0.113.5/51000", "inside:10.0.0.5/445"),
                AsaDeny(1, "outside:203.0.113.5/51002", "inside:10.0.0.5/445"),
                AsaDeny(1, "inside:10.0.0.7/50000", "outside:198.51.100.9/443"),
                AsaBuilt(0, "outbound TCP", "outside:198.51.100.9/443", "inside:10.0.0.7/50001"),
                JnpDeny(0, "192.0.2.10/40000", "10.0.0.8/3389", 6),
                JnpCreate(0, "10.0.0.8/50010", "192.0.2.20/80", 6),
                "this line is in neither format");

            var r = Run("--allowed", log);

            Assert.Equal(0, r.Code);
            // This HTTPS deny is a day older than the allowed outbound build of the same
            // connection, and here the blocked line carries *obsolete while the allowed HTTPS line
            // below does not.
            Assert.Contains("-------- Blocked HTTPS traffic --------\n10.0.0.7 ==> 198.51.100.9/443 (1)  *obsolete\n", r.Out);
            // The two SMB denies differ only in source port, so they merge into one line with a
            // count of 2.
            Assert.Contains("-------- Blocked SMB / NetBIOS traffic --------\n203.0.113.5 ==> 10.0.0.5/445 (2)\n", r.Out);
            Assert.Contains("-------- Blocked VNC / RDP traffic --------\n192.0.2.10 ==> 10.0.0.8/3389 (1)\n", r.Out);
            // Three blocked keys are counted, for ports 445, 443 and 3389; the allowed total
            // counts the ASA build on 443 and the Juniper create on 80.
            Assert.Contains("Total blocked: 3", r.Out);
            Assert.Contains("-------- Allowed HTTP traffic --------\n10.0.0.8 ==> 192.0.2.20/80 (1)\n", r.Out);
            Assert.Contains("-------- Allowed HTTPS traffic --------\n10.0.0.7 ==> 198.51.100.9/443 (1)\n", r.Out);
            Assert.Contains("Total allowed: 2", r.Out);
            Assert.Contains("Files read: 1, skipped as too old: 0, lines: 7, ASA lines: 4, Juniper lines: 2, bad dates: 0, filtered by date: 0", r.Err);
        }

        [Fact]
        public void Zip_GivesTheSameConnectionsAsThePlainFile()
        {
            string log = Write(AsaDeny(0, "outside:203.0.113.5/51000", "inside:10.0.0.5/445"),
                               JnpCreate(0, "10.0.0.8/50010", "192.0.2.20/80", 6));
            // The archive holds a bare directory entry as well as the log in a subfolder, and the
            // output must still match the plain file.
            string zip = Path.ChangeExtension(log, ".zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                z.CreateEntry("logs/");
                z.CreateEntryFromFile(log, "logs/fw.log");
            }

            string plain = Run("--allowed", log).Out, zipped = Run("--allowed", zip).Out;

            Assert.Contains("203.0.113.5 ==> 10.0.0.5/445 (1)", zipped);
            // The first line holds the time the report was made.
            Assert.Equal(plain.Substring(plain.IndexOf('\n')), zipped.Substring(zipped.IndexOf('\n')));
        }

        [Fact]
        public void IpAndHighPortFilters_DropMatchingConnections()
        {
            string log = Write(
                AsaDeny(0, "outside:203.0.113.5/51000", "inside:10.0.0.5/445"),
                AsaDeny(0, "outside:203.0.113.6/51000", "inside:10.0.0.6/30000"),
                AsaDeny(0, "outside:203.0.113.7", "inside:10.0.0.5"));

            string include = Run("--include", "10.0.0.5", log).Out;
            Assert.Contains("203.0.113.5 ==> 10.0.0.5/445", include);
            Assert.Contains("203.0.113.7 ==> 10.0.0.5/icmp", include);
            Assert.DoesNotContain("203.0.113.6", include);

            string exclude = Run("--exclude", "203.0.113.5", log).Out;
            Assert.DoesNotContain("203.0.113.5 ==>", exclude);
            Assert.Contains("Total blocked: 2", exclude);

            // At or above the start is dropped; ICMP has no port and always passes.
            string high = Run("--suppress-high", "--high-port", "445", log).Out;
            Assert.Contains("203.0.113.7 ==> 10.0.0.5/icmp", high);
            // With the start at 445, both 445 and 30000 are dropped, which leaves only the
            // portless line shown as icmp.
            Assert.Contains("Total blocked: 1", high);
        }

        [Fact]
        public void Days_DropsOldLinesAndSkipsOldFiles()
        {
            // The recent file has one deny from 7 days ago and one from 8; the old file's only
            // line is dated today.
            string recent = Write(AsaDeny(7, "outside:203.0.113.5/51000", "inside:10.0.0.5/445"),
                                  AsaDeny(8, "outside:203.0.113.6/51000", "inside:10.0.0.5/445"));
            string old = Write(AsaDeny(0, "outside:203.0.113.7/51000", "inside:10.0.0.5/445"));
            // The old file is skipped by its modification time alone, so its line from today is
            // never read and is not counted in lines.
            File.SetLastWriteTime(old, DateTime.Today.AddDays(-8));

            var r = Run("--days", "7", recent, old);

            Assert.Contains("203.0.113.5 ==>", r.Out);
            Assert.Contains("Total blocked: 1", r.Out);
            // With --days 7, the line from 7 days ago at 08:00 is kept and the one from 8 days ago
            // is filtered.
            Assert.Contains("Files read: 1, skipped as too old: 1, lines: 2, ASA lines: 2, Juniper lines: 0, bad dates: 0, filtered by date: 1", r.Err);
        }

        [Fact]
        public void Udp_CollectsUdpAndJuniperIcmpOnlyWhenAsked()
        {
            string log = Write(
                AsaBuilt(0, "outbound UDP", "outside:8.8.8.8/53", "inside:10.0.0.7/50002"),
                JnpCreate(0, "10.0.0.8/50011", "192.0.2.53/53", 17),
                JnpCreate(0, "10.0.0.8/0", "192.0.2.54/2048", 1));

            // Without --udp, none of the three sessions is kept.
            Assert.Contains("Total allowed: 0", Run("--allowed", log).Out);

            string udp = Run("--allowed", "--udp", log).Out;
            Assert.Contains("10.0.0.7 ==> 8.8.8.8/53 (1)", udp);
            Assert.Contains("10.0.0.8 ==> 192.0.2.53/53 (1)", udp);
            Assert.Contains("-------- Allowed ICMP traffic --------\n10.0.0.8 ==> 192.0.2.54/icmp (1)\n", udp);
        }

        [Fact]
        public void Rules_AsaLogsGiveObjectGroupsOfForeignIpsInNumericOrder()
        {
            string log = Write(
                AsaDeny(0, "outside:203.0.113.40/51000", "inside:10.0.0.5/445"),
                AsaDeny(0, "outside:203.0.113.5/51000", "inside:10.0.0.5/445"),
                AsaDeny(0, "inside:10.0.0.7/50000", "outside:198.51.100.9/104"),
                AsaDeny(0, "outside:192.0.2.10/40000", "inside:10.0.0.8/5900"));

            // Addresses starting with 10. or 192.168. are local, so only the foreign end of each
            // deny appears, as a host object with a full mask.
            var r = Run("--rules", "10.,192.168.", log);

            Assert.Equal(0, r.Code);
            Assert.Equal("! ----- Cisco ASA object-groups -----\n" +
                         "object-group network DICOM_Servers\n network-object 198.51.100.9 255.255.255.255\n\n" +
                         "object-group network File_Servers\n network-object 203.0.113.5 255.255.255.255\n" +
                         " network-object 203.0.113.40 255.255.255.255\n\n" +
                         "object-group network RemoteDesktopAccess\n network-object 192.0.2.10 255.255.255.255\n\n", r.Out);
        }

        [Fact]
        public void Rules_JuniperLogsReuseConfigNamesInTheZone()
        {
            string log = Write(
                JnpDeny(0, "192.0.2.10/40000", "10.0.0.8/3389", 6),
                JnpDeny(0, "192.0.2.11/40000", "10.0.0.8/104", 6),
                JnpDeny(0, "192.0.2.12/40000", "10.0.0.9/445", 6));
            string cfg = Write("security {", "    zones {", "        security-zone dmz {", "            address-book {",
                               "                address PACS_A 192.0.2.10/32;", "            }", "        }", "    }", "}");

            var r = Run("--rules", "10.", "--zone", "dmz", "--config", cfg, "--smb-set", "", log);

            string pre = "set security zones security-zone dmz address-book ";
            Assert.Equal("# ----- Junos zone address book (set commands) -----\n" +
                         "# target zone: dmz   (reusing existing object names from the supplied config where possible)\n\n" +
                         pre + "address 192.0.2.11 192.0.2.11/32\n" + pre + "address-set DICOM_Server address 192.0.2.11\n\n" +
                         pre + "address-set Remote_Access address PACS_A\n\n", r.Out);
            Assert.Contains("Config: 1 /32 address objects in zone dmz", r.Err);
        }

        [Fact]
        public void Rules_WithoutBlockedDicomSmbOrRaSayNothingToGenerate()
        {
            string log = Write(AsaDeny(0, "inside:10.0.0.7/50000", "outside:198.51.100.9/443"));

            Assert.Equal("No blocked DICOM, SMB or VNC/RDP traffic found - nothing to generate.\n", Run("--rules", "10.", log).Out);
        }

        [Fact]
        public void BadArguments_ExitWithOne()
        {
            string log = Write(AsaDeny(0, "outside:203.0.113.5/51000", "inside:10.0.0.5/445"));

            Assert.Equal(1, Run().Code);
            Assert.Equal(1, Run("--bogus", log).Code);
            Assert.Equal(1, Run("--days", "x", log).Code);
            // A missing file takes the I/O error path: one line starting with "error: " and no
            // usage text.
            var missing = Run(log + ".missing");
            Assert.Equal(1, missing.Code);
            Assert.StartsWith("error: ", missing.Err);
            Assert.Single(missing.Err.Trim().Split('\n'));
        }
    }
}
