using System.IO;

namespace TortaTra
{
    public static class MitsubishiAxisDetector
    {
        /// <summary>
        /// The text the function lab shows for a Mitsubishi file: the matched layout, that none was
        /// found, or the message of an ambiguous file, which is reported rather than thrown.
        /// </summary>
        public static string Inspect(byte[] data)
        {
            try
            {
                MitsubishiAxisMatch match = MitsubishiStructuralLayouts.Match(data);
                if (match == null) return "แกน DTC Mitsubishi: ไม่พบโครงสร้างที่รู้จักในไฟล์นี้";
                return "แกน DTC Mitsubishi: " + match.Profile.Name + "\r\nตำแหน่ง 0x" + match.Start.ToString("X") + " • " + match.Profile.Codes.Length + " แถว";
            }
            catch (InvalidDataException error) { return "แกน DTC Mitsubishi: " + error.Message; }
        }
    }
}
