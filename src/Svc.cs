namespace EvriTec
{
    // Service bucket of a connection, as chosen by ServiceMap.Classify.
    public enum Svc
    {
        DNS, HTTP, HTTPS, DICOM, SMB, GTMYPC, ICMP, IDMS, RA, WSUS, MIM, PTC, UTIL, Others
    }
}
