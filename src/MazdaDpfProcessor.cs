namespace TortaTra
{
    public static partial class MazdaDpfProcessor
    {
        /// <summary>
        /// The particulate filter and its sensors: filter efficiency, exhaust temperature sensor 2,
        /// ash and soot restriction, differential pressure, pressure sensors and regeneration.
        /// </summary>
        static readonly int[] Dpf = { 0x2002, 0x2003, 0x2031, 0x2035, 0x242F, 0x242F, 0x244A, 0x244D, 0x2452, 0x2456, 0x2458, 0x2459, 0x2463, 0x2463 };

        public static bool IncludesDpfCode(int code)
        {
            return MazdaSystemGroups.InRanges(Dpf, code);
        }
    }
}
