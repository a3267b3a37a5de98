/*
 * Reads firewall syslog text, either plain or inside zip archives, line by line. Each recognised
 * session or deny record becomes a source, destination and port, and these are merged into the
 * Denied and Allowed dictionaries keyed by src|dst|port. ParseFile feeds ParseReader, which hands
 * every line to ParseLine. The format-specific parsers extract the fields and pass them to Accept,
 * which applies the date, port and IP filters of ParseOptions before Add stores or counts the hit.
 * MarkObsolete compares the two dictionaries as they stand when it is called, and Sorted orders
 * connections for output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvriTec
{
    // A connection deduplicated by src|dst|port; accumulates first/last seen and a hit
    // count, and may later be flagged Obsolete by MarkObsolete().
    public class Conn
    {
        /// <summary>
        /// Port holds a destination port number as text, or "icmp" when the line carried no port or
        /// the protocol was ICMP; Service is derived from it once, when the Conn is first created.
        /// </summary>
        public string Src, Dst, Port;
        public Svc Service;
        public DateTime FirstSeen, LastSeen;
        /// <summary>
        /// Hits starts at 1 and grows by one for each later accepted line with the same key.
        /// </summary>
        public long Hits;
        public bool Obsolete;
    }

    public class ParseOptions
    {
        public string IncludeIP = "";          // source or dest must equal this (when non-empty)
        public string ExcludeIP = "";          // source or dest must not equal this (when non-empty)
        /// <summary>
        /// When set, any numeric port at or above SuppressPortStart is dropped; non-numeric ports
        /// such as "icmp" are never suppressed.
        /// </summary>
        public bool SuppressHighPorts = false;
        public int  SuppressPortStart = 20000;
        public int  LastDays = 0;              // 0 = no date filter
        public bool IncludeUdp = false;        // also collect UDP (and Juniper ICMP) sessions
    }

    public class ParseStats
    {
        /// <summary>
        /// Lines counts every line read; AsaLines and JuniperLines count lines whose format was
        /// recognised before the date and IP filters run, so they can exceed the number of hits
        /// stored.
        /// </summary>
        public long Lines, BadDates, FilteredByDate, AsaLines, JuniperLines;
        public int  Files, SkippedFiles;   // SkippedFiles: whole files older than LastDays
    }

    // Handles two firewall syslog formats, detected per line:
    //   - Cisco ASA
    //   - Juniper SRX: RT_FLOW_SESSION_CREATE = allowed, RT_FLOW_SESSION_DENY = blocked
    public class LogParser
    {
        /// <summary>
        /// Each zone regex captures an IPv4 address after its prefix and, optionally, a port after
        /// '/' that stops at whitespace or a parenthesis.
        /// </summary>
        static readonly Regex ReOutside   = new Regex(@"\boutside:([0-9]{1,3}(?:\.[0-9]{1,3}){3})(?:/([^\s()]+))?", RegexOptions.Compiled);
        static readonly Regex ReInside    = new Regex(@"\binside:([0-9]{1,3}(?:\.[0-9]{1,3}){3})(?:/([^\s()]+))?", RegexOptions.Compiled);
        static readonly Regex ReIdentity  = new Regex(@"\bidentity:([0-9]{1,3}(?:\.[0-9]{1,3}){3})(?:/([^\s()]+))?", RegexOptions.Compiled);
        static readonly Regex ReFrom      = new Regex(@"\bfrom\s+([0-9]{1,3}(?:\.[0-9]{1,3}){3})(?:/([^\s()]+))?", RegexOptions.Compiled);

        /// <summary>
        /// Groups: 1 source IP, 2 source port, 3 destination IP, 4 destination port, 5 the protocol
        /// number just before the '('.
        /// </summary>
        static readonly Regex ReJnpDeny   = new Regex(@"RT_FLOW_SESSION_DENY: session denied ([0-9]{1,3}(?:\.[0-9]{1,3}){3})/(\d+)->([0-9]{1,3}(?:\.[0-9]{1,3}){3})/(\d+) 0x\S+ \S+ (\d+)\(", RegexOptions.Compiled);
        static readonly Regex ReJnpCreate = new Regex(@"RT_FLOW_SESSION_CREATE: session created ([0-9]{1,3}(?:\.[0-9]{1,3}){3})/(\d+)->([0-9]{1,3}(?:\.[0-9]{1,3}){3})/(\d+) 0x\S+ \S+ ", RegexOptions.Compiled);
        /// <summary>
        /// Used only from the end of a create match onward; it captures the first one-to-three
        /// digit field that is followed by three tokens and a number of four or more digits.
        /// </summary>
        static readonly Regex ReJnpProto  = new Regex(@" (\d{1,3}) \S+ \S+ \S+ \d{4,} ", RegexOptions.Compiled);

        // Day of month either two-digit or space-padded single digit
        static readonly string[] DateFormats = { "ddd MMM dd HH:mm:ss yyyy", "ddd MMM  d HH:mm:ss yyyy" };

        class ZoneHit { public string Ip, Port; }

        /// <summary>
        /// Uses the first match of re; when no port follows the IP, the port becomes "icmp".
        /// </summary>
        static ZoneHit Zone(Regex re, string line)
        {
            var m = re.Match(line);
            if (!m.Success) return null;
            return new ZoneHit { Ip = m.Groups[1].Value, Port = m.Groups[2].Success ? m.Groups[2].Value : "icmp" };
        }

        readonly ParseOptions _opt;
        /// <summary>
        /// Captured once at construction, so every date comparison in a run uses the same day.
        /// </summary>
        readonly DateTime _today = DateTime.Today;

        public readonly Dictionary<string, Conn> Denied  = new Dictionary<string, Conn>();
        public readonly Dictionary<string, Conn> Allowed = new Dictionary<string, Conn>();
        public readonly ParseStats Stats = new ParseStats();

        // Checked periodically while parsing large files - set to a delegate returning true
        // to abort.
        public Func<bool> CancelCheck;

        public LogParser(ParseOptions opt) { _opt = opt; }

        // True if a file's last-modified time is older than LastDays - lets the caller skip
        // reading it at all instead of discarding every line by date.
        public bool FileTooOld(DateTime lastWrite)
        {
            // Compares whole days: with LastDays = 7, a file last written 8 days before today
            // gives 8 > 7 and is skipped, while one written exactly 7 days ago is read.
            return _opt.LastDays > 0 && (_today - lastWrite.Date).TotalDays > _opt.LastDays;
        }

        public void ParseFile(string path)
        {
            // Files last written before the date window can never match, so skip reading them.
            if (FileTooOld(File.GetLastWriteTime(path))) { Stats.SkippedFiles++; return; }

            // A .zip path is read as an archive and each entry is parsed as text; any other path
            // is read as a plain text file. Either way the path counts as one file.
            if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (var fs = File.OpenRead(path))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Zero-length entries have no lines to parse and are skipped.
                        if (entry.Length == 0) continue;
                        using (var reader = new StreamReader(entry.Open()))
                            ParseReader(reader);
                    }
                }
            }
            else
            {
                using (var reader = new StreamReader(path))
                    ParseReader(reader);
            }
            // Reached only when reading finishes, so a cancelled or failing file is not counted.
            Stats.Files++;
        }

        public void ParseReader(TextReader reader)
        {
            string line; long i = 0;
            while ((line = reader.ReadLine()) != null)
            {
                Stats.Lines++;
                ParseLine(line);
                // Cancellation is polled only every 100,000 lines; the exception leaves whatever
                // was already added to Denied, Allowed and Stats in place.
                if (++i % 100000 == 0 && CancelCheck != null && CancelCheck()) throw new OperationCanceledException();
            }
        }

        public void ParseLine(string line)
        {
            // Any line containing the RT_FLOW_SESSION_ marker goes to the Juniper parser; every
            // other line is tried as ASA.
            if (line.IndexOf("RT_FLOW_SESSION_", StringComparison.Ordinal) >= 0) ParseJuniperLine(line);
            else ParseAsaLine(line);
        }

        // Cisco ASA lines.
        void ParseAsaLine(string line)
        {
            // Branch order matters: a Deny line is tested for 'dst outside', then 'src outside',
            // and only other lines reach the 'TCP access denied' and Built tests; the first
            // matching branch decides direction.
            bool isDeny = line.IndexOf("Deny", StringComparison.Ordinal) >= 0;

            string src = null, dst = null, port = null;
            bool denied = false;

            if (isDeny && line.Contains("dst outside"))
            {
                var inside = Zone(ReInside, line); var outside = Zone(ReOutside, line);
                if (inside == null || outside == null) return;
                src = inside.Ip; dst = outside.Ip; port = outside.Port; denied = true;
            }
            else if (isDeny && line.Contains("src outside"))
            {
                var inside = Zone(ReInside, line); var outside = Zone(ReOutside, line);
                if (inside == null || outside == null) return;
                src = outside.Ip; dst = inside.Ip; port = inside.Port; denied = true;
            }
            else if (line.Contains("TCP access denied"))
            {
                // The destination falls back to the inside: address when there is no outside: one;
                // a missing 'from' gives an empty source, which still forms part of the key.
                var from = Zone(ReFrom, line); var outside = Zone(ReOutside, line) ?? Zone(ReInside, line);
                if (outside == null) return;
                src = from != null ? from.Ip : ""; dst = outside.Ip; port = outside.Port; denied = true;
            }
            else if (line.Contains("Built outbound TCP") || (_opt.IncludeUdp && line.Contains("Built outbound UDP")))
            {
                // Built UDP lines reach here only when IncludeUdp is set.
                var inside = Zone(ReInside, line); var outside = Zone(ReOutside, line);
                if (inside == null || outside == null) return;
                src = inside.Ip; dst = outside.Ip; port = outside.Port;
            }
            else if (line.Contains("Built inbound TCP") || (_opt.IncludeUdp && line.Contains("Built inbound UDP")))
            {
                // Inbound builds are split by the text after 'for': outside gives an
                // outside-to-inside flow, inside pairs the inside host with the identity: address,
                // and any other inbound line is ignored.
                if (line.Contains("for outside"))
                {
                    var inside = Zone(ReInside, line); var outside = Zone(ReOutside, line);
                    if (inside == null || outside == null) return;
                    src = outside.Ip; dst = inside.Ip; port = inside.Port;
                }
                else if (line.Contains("for inside"))
                {
                    var inside = Zone(ReInside, line); var identity = Zone(ReIdentity, line);
                    if (inside == null || identity == null) return;
                    src = inside.Ip; dst = identity.Ip; port = identity.Port;
                }
                else return;
            }
            else return;

            // Counted only once all needed fields were found, before any filtering in Accept.
            Stats.AsaLines++;
            Accept(src, dst, port, denied, line);
        }

        void ParseJuniperLine(string line)
        {
            var m = ReJnpDeny.Match(line);
            if (m.Success)
            {
                Stats.JuniperLines++;
                // Protocol 1 is stored as "icmp" instead of its destination port field.
                string port = (m.Groups[5].Value == "1") ? "icmp" : m.Groups[4].Value;
                Accept(m.Groups[1].Value, m.Groups[3].Value, port, true, line);
                return;
            }

            m = ReJnpCreate.Match(line);
            if (m.Success)
            {
                Stats.JuniperLines++;
                // Stays 6 when no protocol field is found, so such sessions are kept like TCP
                // whatever IncludeUdp says.
                int proto = 6;
                var pm = ReJnpProto.Match(line, m.Index + m.Length);
                if (pm.Success) int.TryParse(pm.Groups[1].Value, out proto);

                // Protocols 17 and 1 are kept only with IncludeUdp, and ICMP is stored under
                // "icmp"; every other protocol number is kept with its destination port.
                if (proto == 17 || proto == 1) // UDP / ICMP
                {
                    if (!_opt.IncludeUdp) return;
                    Accept(m.Groups[1].Value, m.Groups[3].Value, proto == 1 ? "icmp" : m.Groups[4].Value, false, line);
                }
                else
                {
                    Accept(m.Groups[1].Value, m.Groups[3].Value, m.Groups[4].Value, false, line);
                }
                return;
            }

            // RT_FLOW_SESSION_CLOSE lines are only counted
            if (line.IndexOf("RT_FLOW_SESSION_CLOSE", StringComparison.Ordinal) >= 0)
                Stats.JuniperLines++;
        }

        void Accept(string src, string dst, string port, bool denied, string line)
        {
            DateTime date;
            // The timestamp must fill the first 24 characters, the length of a 'ddd MMM dd
            // HH:mm:ss yyyy' stamp; lines without one are counted in BadDates and dropped.
            if (line.Length < 24 || !DateTime.TryParseExact(line.Substring(0, 24), DateFormats,
                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
            { Stats.BadDates++; return; }

            // Same whole-day rule as FileTooOld, applied to each line's own date.
            if (_opt.LastDays > 0 && (_today - date.Date).TotalDays > _opt.LastDays)
            { Stats.FilteredByDate++; return; }

            // Filters run in order: date, high port, exclude IP, include IP; only the first two
            // update Stats.
            if (_opt.SuppressHighPorts)
            {
                int p;
                if (int.TryParse(port, out p) && p >= _opt.SuppressPortStart) return;
            }

            if (_opt.ExcludeIP.Length > 0 && (src == _opt.ExcludeIP || dst == _opt.ExcludeIP)) return;
            // The include filter drops a line only when neither end equals IncludeIP.
            if (_opt.IncludeIP.Length > 0 && src != _opt.IncludeIP && dst != _opt.IncludeIP) return;

            Add(denied ? Denied : Allowed, src, dst, port, date);
        }

        static void Add(Dictionary<string, Conn> dict, string src, string dst, string port, DateTime when)
        {
            string key = src + "|" + dst + "|" + port;
            Conn c;
            if (dict.TryGetValue(key, out c))
            {
                // Lines can arrive out of order, so FirstSeen and LastSeen only ever widen.
                c.Hits++;
                if (when > c.LastSeen)  c.LastSeen = when;
                if (when < c.FirstSeen) c.FirstSeen = when;
            }
            else
            {
                dict.Add(key, new Conn { Src = src, Dst = dst, Port = port,
                                         Service = ServiceMap.Classify(port),
                                         FirstSeen = when, LastSeen = when, Hits = 1 });
            }
        }

        // For a connection seen both blocked and allowed, the one last seen earlier
        // is flagged obsolete.
        public void MarkObsolete()
        {
            // A key present in both dictionaries gets exactly one side flagged: the denied Conn
            // when its LastSeen is earlier, otherwise the allowed one, including when both times
            // are equal.
            foreach (var kv in Denied)
            {
                Conn a;
                if (!Allowed.TryGetValue(kv.Key, out a)) continue;
                if (kv.Value.LastSeen < a.LastSeen) kv.Value.Obsolete = true;
                else a.Obsolete = true;
            }
        }

        public static string IpSortKey(string ip)
        {
            var parts = ip.Split('.');
            if (parts.Length != 4) return ip;
            var sb = new StringBuilder(16);
            foreach (var p in parts) sb.Append(p.PadLeft(3, '0'));
            return sb.ToString();
        }

        public static List<Conn> Sorted(IEnumerable<Conn> conns)
        {
            // Ports are padded to five characters, so "80" becomes "00080" and sorts before
            // "00443"; "icmp" becomes "0icmp".
            return conns.OrderBy(c => IpSortKey(c.Src)).ThenBy(c => IpSortKey(c.Dst)).ThenBy(c => c.Port.PadLeft(5, '0')).ToList();
        }
    }
}
