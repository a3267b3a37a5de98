/*
 * The line builders share Day for their leading timestamp. Write turns lines into a file path, and
 * Run hands such paths to Main and returns its exit code with both console streams as strings.
 */
using System;
using System.Globalization;
using System.IO;

namespace EvriTec.Tests
{
    // Builds small log lines dated relative to today, writes them to temp files and runs Main.
    static class TestLog
    {
        public static string Day(int daysAgo)
        {
            // Always 08:00 on the chosen day, formatted with the invariant culture so day and
            // month names are English on any machine.
            return DateTime.Today.AddDays(-daysAgo).AddHours(8).ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
        }

        // src and dst as the ASA writes them, e.g. "outside:203.0.113.5/51000".
        public static string AsaDeny(int daysAgo, string src, string dst)
        {
            return Day(daysAgo) + " fw01 %ASA-4-106023: Deny tcp src " + src + " dst " + dst + " by access-group \"acl\" [0x0, 0x0]";
        }

        public static string AsaBuilt(int daysAgo, string what, string forZone, string toZone)
        {
            // The parenthesised addresses are the same on every line; ParserTests expects keys
            // built only from forZone and toZone.
            return Day(daysAgo) + " fw01 %ASA-6-302013: Built " + what + " connection 7 for " + forZone + " (1.1.1.1/1) to " + toZone + " (2.2.2.2/2)";
        }

        // src and dst as "IP/port".
        public static string JnpDeny(int daysAgo, string src, string dst, int proto)
        {
            return Day(daysAgo) + " srx01 RT_FLOW: RT_FLOW_SESSION_DENY: session denied " + src + "->" + dst + " 0x0 svc " + proto +
                   "(0) default-deny untrust trust UNKNOWN UNKNOWN N/A(N/A) ge-0/0/0.0 No policy deny";
        }

        public static string JnpCreate(int daysAgo, string src, string dst, int proto)
        {
            return Day(daysAgo) + " srx01 RT_FLOW: RT_FLOW_SESSION_CREATE: session created " + src + "->" + dst + " 0x0 svc 198.51.100.1/40010->" +
                   dst + " 0x0 source rule1 N/A N/A " + proto + " allow trust untrust 12345 N/A(N/A) ge-0/0/1.0 UNKNOWN";
        }

        public static string Write(params string[] lines)
        {
            // A new Guid per call gives each test its own file; the files are left in the temp
            // folder.
            string path = Path.Combine(Path.GetTempPath(), "security-test-" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllLines(path, lines);
            return path;
        }

        public static (int Code, string Out, string Err) Run(params string[] args)
        {
            TextWriter oldOut = Console.Out, oldErr = Console.Error;
            var o = new StringWriter(); var e = new StringWriter();
            Console.SetOut(o); Console.SetError(e);
            // The console streams are restored in finally, even if Main throws, so later tests
            // write to the real console again.
            try { return (Program.Main(args), o.ToString(), e.ToString()); }
            finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
        }
    }
}
