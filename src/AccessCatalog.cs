namespace TortaTra
{
    /// <summary>
    /// Holds the ECU model ids and function ids the tool accepts, plus a display label for each
    /// model id.
    /// </summary>
    public static class AccessCatalog
    {
        public static readonly string[] Models = new[] { "HINO-700-512KB","HINO-500-SH7058S","U1","U2-U5 1.9","4JJ3","6UZ1","4HK1","MAZDA","MITSUBISHI-DENSO-157","NISSAN-HITACHI-H70582","NISSAN-NAVARA-D40-SH7058","NISSAN-NP300-SH7059","FORD-SID208","FORD-SID209","FORD-FIESTA-ECOSPORT","SUZUKI-SWIFT","TOYOTA-DENSO-GEN1" };
        public static readonly string[] Functions = new[] { "REMAP","DPF","EGR","DTC_OFF","DTC_ON","MAZDA_EDIT" };

        /// <summary>
        /// Matches the id exactly, so a case must be spelled the same as its entry in Models or it
        /// never fires. Ids with no case, such as "4JJ3", "6UZ1" and "4HK1", and any unknown or
        /// null input fall through to default and come back unchanged.
        /// </summary>
        public static string Label(string s)
        {
            switch (s)
            {
                case "NISSAN-NP300-SH7059": return "NISSAN Navara NP300 SH7059 1.5 MB • DTC ON/OFF";
                case "HINO-700-512KB": return "HINO 700 SERIES 512KB";
                case "HINO-500-SH7058S": return "HINO 210 / 500 SERIES SH7058S";
                case "NISSAN-NAVARA-D40-SH7058": return "NISSAN Navara D40 SH7058 • EGR / DTC OFF";
                case "TOYOTA-DENSO-GEN1": return "TOYOTA DENSO • DTC / EGR / IMV / CAT / VMAX ตามไฟล์";
                case "SUZUKI-SWIFT": return "SUZUKI Swift • CAT / O2 / EGR / MISFIRE / DTC OFF";
                case "FORD-FIESTA-ECOSPORT": return "FORD Fiesta / EcoSport • CAT / O2 / DTC OFF";
                case "FORD-SID209": return "FORD SID209 • EGR / GLOW PLUG / DTC OFF";
                case "FORD-SID208": return "FORD SID208 • EGR / GLOW PLUG / DTC OFF";
                case "NISSAN-HITACHI-H70582": return "NISSAN Almera / March / Note / Pulsar / Sylphy • CAT / O2 / EGR / DTC";
                case "MITSUBISHI-DENSO-157": return "MITSUBISHI DENSO / DTC";
                case "U1": return "ISUZU EURO 1";
                case "U2-U5 1.9": return "ISUZU EURO 2–5 / 1.9";
                case "MAZDA": return "MAZDA IC / SSU / DTC / DPF";
                default: return s;
            }
        }
    }

    /// <summary>
    /// Describes one axis pattern as plain fields with no checks, so any array may be null.
    /// </summary>
    public sealed class MitsubishiAxisProfile
    {
        public bool StructuralOnly;
        public string Name;
        public ushort[] Codes;
        public byte[] Prefix;
        public int TailLength;
        public string TailHash;
        public byte[] SwitchReference;
        public byte[] Suffix;
        public byte[] GroupReference;
        public byte[] GroupPrefix;
        public int GroupAxisOffset;
        public int SwitchLeading;
        public int SwitchStride;
    }

    /// <summary>
    /// Pairs a profile with the Start position where it matched.
    /// </summary>
    public sealed class MitsubishiAxisMatch
    {
        public int Start;
        public MitsubishiAxisProfile Profile;
    }
}
