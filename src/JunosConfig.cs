using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace EvriTec
{
    // A parsed Junos (SRX) configuration - just enough of it to learn which host IPs already
    // have /32 address objects in which zone, so generated set-commands can reuse those
    // object names instead of fresh '<IP>/32' objects.
    public class JunosConfig
    {
        // zone -> host-ip -> address-object-name
        readonly Dictionary<string, Dictionary<string, string>> _byZone =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The zone header must end in an opening brace on the same line, so a zone line split over
        /// two lines is not detected.
        /// </summary>
        static readonly Regex ReZone = new Regex(@"security-zone\s+(\S+)\s*\{", RegexOptions.Compiled);
        /// <summary>
        /// Only dotted IPv4 objects with an explicit prefix length match; range, DNS-name and IPv6
        /// objects are ignored.
        /// </summary>
        static readonly Regex ReAddr = new Regex(@"^\s*address\s+(\S+)\s+(\d{1,3}(?:\.\d{1,3}){3})/(\d+)\s*;",
                                                 RegexOptions.Compiled);

        public static JunosConfig Load(string path)
        {
            return FromLines(File.ReadLines(path));
        }

        /// <summary>
        /// Address lines before the first zone header are dropped, and every later address belongs
        /// to the last zone header seen, since block ends are not tracked.
        /// </summary>
        public static JunosConfig FromLines(IEnumerable<string> lines)
        {
            var cfg = new JunosConfig();
            string currentZone = null;

            foreach (var line in lines)
            {
                var mz = ReZone.Match(line);
                // A zone header line is never also read as an address line.
                if (mz.Success) { currentZone = mz.Groups[1].Value; continue; }
                if (currentZone == null) continue;

                var ma = ReAddr.Match(line);
                if (!ma.Success || ma.Groups[3].Value != "32") continue;

                string name = ma.Groups[1].Value, ip = ma.Groups[2].Value;
                Dictionary<string, string> map;
                if (!cfg._byZone.TryGetValue(currentZone, out map))
                    cfg._byZone[currentZone] = map = new Dictionary<string, string>();

                // A real object name replaces an entry named after its own IP;
                // otherwise the first one wins.
                string existing; bool existingIsNamed = map.TryGetValue(ip, out existing) && existing != ip;
                if (!map.ContainsKey(ip) || (name != ip && !existingIsNamed)) map[ip] = name;
            }
            return cfg;
        }

        // Returns the address-name in <zone> that maps to <ip>, or null.
        public string NameFor(string zone, string ip)
        {
            Dictionary<string, string> map;
            if (!_byZone.TryGetValue(zone, out map)) return null;
            string name;
            // An entry named after its own IP counts as absent, so callers only get real object
            // names.
            return (map.TryGetValue(ip, out name) && name != ip) ? name : null;
        }

        /// <summary>
        /// Number of /32 hosts recorded for the zone, counting entries named after their own IP;
        /// zero for an unknown zone.
        /// </summary>
        public int ZoneCount(string zone)
        {
            Dictionary<string, string> map;
            return _byZone.TryGetValue(zone, out map) ? map.Count : 0;
        }
    }
}
