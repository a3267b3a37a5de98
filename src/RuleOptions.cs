namespace EvriTec
{
    // Options for the firewall-rule generator.
    // Zone is the Junos security-zone the generated entries should be added to.
    public class RuleOptions
    {
        /// <summary>
        /// An empty zone falls back to "untrust" when rules are generated; an empty set name skips
        /// that set.
        /// </summary>
        public string Zone       = "untrust";
        public string DicomSet   = "DICOM_Server";  // address-set names to add generated members to
        public string SmbSet     = "File_Servers";
        public string RaSet      = "Remote_Access";
        public JunosConfig Book  = null;            // optional: the existing config's address-book, to reuse names
    }
}
