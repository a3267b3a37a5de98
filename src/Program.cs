/*
 * Turns the command line into parse options, rule options and a file list, then feeds every log
 * into one LogParser so its maps and counts accumulate across files. Ctrl+C ends parsing early,
 * but the summary and output still follow; I/O or archive errors exit with 1 instead. The summary
 * goes to standard error, MarkObsolete runs, and then standard output gets either the firewall
 * rules or the connection report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace EvriTec
{
    // Command-line start: options, then one or more log files (plain text or .zip) read in
    // order; prints the connection report, or with --rules the firewall rules.
    public static class Program
    {
        /// <summary>
        /// Printed to standard error with exit code 1 for any unknown option, a missing or
        /// non-numeric value, or an empty file list.
        /// </summary>
        const string Usage =
            "usage: dotnet run --project src -- [options] LOGFILE...\n" +
            "  --allowed            also list allowed connections\n" +
            "  --include IP         keep only connections from or to IP\n" +
            "  --exclude IP         drop connections from or to IP\n" +
            "  --suppress-high      drop ports at or above the high-port start\n" +
            "  --high-port N        high-port start (default 20000)\n" +
            "  --days N             only the last N days (0 = all)\n" +
            "  --udp                also collect UDP and Juniper ICMP sessions\n" +
            "  --rules PREFIXES     print firewall rules instead of the report; PREFIXES are the\n" +
            "                       comma-separated local address prefixes, e.g. 10.,192.168.\n" +
            "  --zone NAME          Junos security-zone of the rules (default untrust)\n" +
            "  --dicom-set NAME     Junos address-set names; \"\" skips that set\n" +
            "  --smb-set NAME\n" +
            "  --ra-set NAME\n" +
            "  --config FILE        existing Junos config whose /32 address names are reused";

        public static int Main(string[] args)
        {
            var opt = new ParseOptions();
            var ro = new RuleOptions();
            bool allowed = false;
            string[] localPrefixes = null;  // set by --rules
            string configPath = null;
            var files = new List<string>();

            try
            {
                // Options that take a value advance i with args[++i], so the next argument is
                // always consumed as the value even if it starts with a dash; for example,
                // --include -x sets IncludeIP to "-x".
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--allowed":       allowed = true; break;
                        case "--include":       opt.IncludeIP = args[++i]; break;
                        case "--exclude":       opt.ExcludeIP = args[++i]; break;
                        case "--suppress-high": opt.SuppressHighPorts = true; break;
                        case "--high-port":     opt.SuppressPortStart = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        case "--days":          opt.LastDays = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                        case "--udp":           opt.IncludeUdp = true; break;
                        // Empty entries are dropped, so "10.,192.168.," gives two prefixes; even
                        // an empty string still sets a non-null array and so selects rules mode.
                        case "--rules":         localPrefixes = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries); break;
                        case "--zone":          ro.Zone = args[++i]; break;
                        case "--dicom-set":     ro.DicomSet = args[++i]; break;
                        case "--smb-set":       ro.SmbSet = args[++i]; break;
                        case "--ra-set":        ro.RaSet = args[++i]; break;
                        case "--config":        configPath = args[++i]; break;
                        default:
                            // Any other argument starting with a dash, including a lone "-", is an
                            // unknown option; everything else is taken as a log file path.
                            if (args[i].StartsWith("-", StringComparison.Ordinal)) return Fail(Usage);
                            files.Add(args[i]);
                            break;
                    }
                }
            }
            // A value missing after the last option, or a number that is not one.
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is OverflowException)
            {
                return Fail(Usage);
            }
            if (files.Count == 0) return Fail(Usage);

            var parser = new LogParser(opt);
            bool cancelled = false;
            // The lambda and the Ctrl+C handler capture the same local, so a flag set by the
            // handler is seen by the parser's next cancel check.
            parser.CancelCheck = () => cancelled;
            // Ctrl+C stops parsing but not the process, so what was read so far is still printed.
            ConsoleCancelEventHandler onCancel = (s, e) => { e.Cancel = true; cancelled = true; };
            Console.CancelKeyPress += onCancel;
            try
            {
                // The config is loaded before any log and inside the same try, so a bad config
                // path fails with the same one-line error as a bad log file.
                if (configPath != null)
                {
                    ro.Book = JunosConfig.Load(configPath);
                    string zone = string.IsNullOrEmpty(ro.Zone) ? "untrust" : ro.Zone;
                    Console.Error.WriteLine("Config: " + ro.Book.ZoneCount(zone) + " /32 address objects in zone " + zone);
                }
                foreach (string f in files) parser.ParseFile(f);
            }
            catch (OperationCanceledException)
            {
                Console.Error.WriteLine("Cancelled - reporting what was read so far.");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                // Only these exception types are caught; the message is printed alone, without the
                // usage text, and no report is written.
                return Fail("error: " + e.Message);
            }
            finally
            {
                // Runs on every exit from the try, including the return above, so repeated calls
                // to Main in one process do not pile up handlers.
                Console.CancelKeyPress -= onCancel;
            }

            var st = parser.Stats;
            // The summary goes to standard error so that standard output holds only the report or
            // the rules text.
            Console.Error.WriteLine("Files read: " + st.Files + ", skipped as too old: " + st.SkippedFiles + ", lines: " + st.Lines +
                                    ", ASA lines: " + st.AsaLines + ", Juniper lines: " + st.JuniperLines +
                                    ", bad dates: " + st.BadDates + ", filtered by date: " + st.FilteredByDate);

            // Called after all files are parsed and before either output is built, so both outputs
            // see the obsolete flags.
            parser.MarkObsolete();
            Console.Out.Write(localPrefixes != null ? ReportBuilder.BuildFwRules(parser, localPrefixes, ro)
                                                    : ReportBuilder.BuildReport(parser, allowed, "Security"));
            return 0;
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
