using System;
using System.IO;
using System.Linq;

namespace TortaTra
{
    /// <summary>
    /// The emission-system groups a DTC row can be switched off by. A code is the number DtcEntry
    /// prints, so 0x0420 is P0420; each group holds the SAE J2012 ranges of its system, written as
    /// inclusive pairs.
    /// </summary>
    public static class MazdaSystemGroups
    {
        // Catalyst efficiency and catalyst temperature sensors, banks 1 and 2 (P042E/F are EGR).
        static readonly int[] Cat = { 0x0420, 0x042D, 0x0430, 0x0439 };
        // Oxygen / A/F sensor heaters, circuits, signal stuck or biased, and current control.
        static readonly int[] O2 = { 0x0030, 0x0064, 0x0130, 0x0167, 0x2195, 0x2198, 0x2231, 0x2254, 0x2270, 0x2273, 0x2A00, 0x2A05 };
        // EGR flow, valves, position sensors, throttle, cooling and system performance.
        static readonly int[] Egr = { 0x0400, 0x040F, 0x042E, 0x042F, 0x045A, 0x045F, 0x046C, 0x046F, 0x0486, 0x0489, 0x0490, 0x0490, 0x049A, 0x049D, 0x2413, 0x2413, 0x2425, 0x2427, 0x2457, 0x2457 };

        internal static bool InRanges(int[] ranges, int code)
        {
            for (int i = 0; i < ranges.Length; i += 2) if (code >= ranges[i] && code <= ranges[i + 1]) return true;
            return false;
        }

        /// <summary>
        /// ALL is CAT + O2 + EGR; DPF is the particulate filter and its sensors. An unknown group
        /// throws, so a typo never selects nothing.
        /// </summary>
        public static bool Includes(string group, int code)
        {
            switch (Validate(group))
            {
                case "CAT": return InRanges(Cat, code);
                case "O2": return InRanges(O2, code);
                case "EGR": return InRanges(Egr, code);
                case "DPF": return MazdaDpfProcessor.IncludesDpfCode(code);
                default: return InRanges(Cat, code) || InRanges(O2, code) || InRanges(Egr, code);
            }
        }

        public static string Validate(string group)
        {
            if (!new[] { "CAT", "O2", "EGR", "ALL", "DPF" }.Contains(group)) throw new InvalidDataException("ไม่รู้จักกลุ่มระบบ: " + group);
            return group;
        }

        /// <summary>
        /// Actions are the groups plus REMAP; the action is returned as it is to be sent.
        /// </summary>
        public static string ValidateAction(string action)
        {
            return action == MazdaRemapProcessor.Action ? action : Validate(action);
        }
    }
}
