/*
 * Maps a port string to a Svc bucket, gives each bucket a display label, and fixes the order of
 * report sections. Classify parses the port with the invariant culture. Anything that is not an
 * integer, such as the "icmp" text the log parser stores, lands in ICMP. The remaining tests run
 * from DNS through UTIL, the first match wins, and Others is the fallback. Name labels every
 * bucket that ReportOrder lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EvriTec
{
    // Port -> service classification. Buckets are tested in a fixed order.
    public static class ServiceMap
    {
        static readonly HashSet<int> DnsPorts = new HashSet<int> { 53, 88, 135, 389, 464, 3268, 3269 };
        static readonly HashSet<int> DicomPorts = new HashSet<int> { 104, 105, 106, 107, 108, 109, 10401, 11112, 11113,
                                                                     57345, 57347, 57200, 57201, 50505, 50506 };
        static readonly HashSet<int> SmbPorts = new HashSet<int> { 137, 138, 139, 445 };
        static readonly HashSet<int> WsusPorts = new HashSet<int> { 8530, 8531 };
        static readonly HashSet<int> MimPorts = new HashSet<int> { 13913, 17190, 17191, 17192, 17193, 17194, 17195, 17196, 17197, 17198 };
        static readonly HashSet<int> PtcPorts = new HashSet<int> { 17001, 17002 };
        static readonly HashSet<int> UtilPorts = new HashSet<int> { 20, 21, 22, 23, 37, 123, 161, 990, 8080, 9100 };

        public static Svc Classify(string port)
        {
            int p;
            // Empty text also yields ICMP; negative numbers do parse and fall through to Others.
            if (!int.TryParse(port, NumberStyles.Integer, CultureInfo.InvariantCulture, out p)) return Svc.ICMP;
            if (DnsPorts.Contains(p)) return Svc.DNS;
            if (p == 80) return Svc.HTTP;
            if (p == 443) return Svc.HTTPS;
            if (DicomPorts.Contains(p)) return Svc.DICOM;
            if (SmbPorts.Contains(p)) return Svc.SMB;
            if (p == 8200) return Svc.GTMYPC;
            // Ranges are inclusive: 4000 through 4099 is IDMS, and 3389 through 3415 plus 5900 is
            // RA. For example, "3400" returns RA, while "20000" matches nothing and returns
            // Others.
            if (p >= 4000 && p <= 4099) return Svc.IDMS;
            if ((p >= 3389 && p <= 3415) || p == 5900) return Svc.RA;
            if (WsusPorts.Contains(p)) return Svc.WSUS;
            if (MimPorts.Contains(p)) return Svc.MIM;
            if (PtcPorts.Contains(p)) return Svc.PTC;
            if (UtilPorts.Contains(p)) return Svc.UTIL;
            return Svc.Others;
        }

        public static string Name(Svc s)
        {
            switch (s)
            {
                case Svc.DNS:     return "DNS / Active Directory";
                case Svc.HTTP:    return "HTTP";
                case Svc.HTTPS:   return "HTTPS";
                case Svc.DICOM:   return "DICOM";
                case Svc.SMB:     return "SMB / NetBIOS";
                case Svc.GTMYPC:  return "GotoMyPC";
                case Svc.ICMP:    return "ICMP";
                case Svc.IDMS:    return "IDMS";
                case Svc.RA:      return "VNC / RDP";
                case Svc.WSUS:    return "WSUS";
                case Svc.MIM:     return "MIM / Precise ART";
                case Svc.PTC:     return "PTC Axeda/ThingWorx";
                case Svc.UTIL:    return "Misc. services";
                // Others and any value not listed above share this label.
                default:          return "Unknown / other";
            }
        }

        // The order sections appear in the report.
        public static readonly Svc[] ReportOrder = { Svc.DNS, Svc.HTTP, Svc.HTTPS, Svc.DICOM, Svc.SMB, Svc.GTMYPC,
                                                     Svc.ICMP, Svc.IDMS, Svc.RA, Svc.WSUS, Svc.MIM, Svc.PTC, Svc.UTIL, Svc.Others };
    }
}
