using System;

namespace TortaTra
{
    /// <summary>
    /// One editable field of an IC or SSU .abt row: the bits under Mask of byte Offset in the row
    /// Block-Row. Shift and Width follow the mask; Options lists the raw field values allowed.
    /// Description's first line is the title; option labels follow as "value in binary - text",
    /// separated by ';' or line breaks.
    /// </summary>
    public sealed class MazdaFeature
    {
        public string Module, Cell, Description;
        public int Block, Row, Offset, Mask, Shift, Width;
        public int[] Options = new int[0];
    }

    public static partial class MazdaFeatures
    {
        /// <summary>
        /// The feature table in its plainest form: the cells that MazdaAbt.QuickOff writes and
        /// MazdaFunctionDialog.ApplyEdits checks edits against. Cell is the row's address in the
        /// .abt text.
        /// </summary>
        static MazdaFeatures()
        {
            All = new[] {
                new MazdaFeature { Module = "IC", Block = 1, Row = 1, Offset = 2, Mask = 0x10, Shift = 4, Width = 1, Options = new[] { 0, 1 }, Cell = "G1G1",
                    Description = "i-stop\n1 - เปิด; 0 - ปิด" },
                new MazdaFeature { Module = "IC", Block = 4, Row = 36, Offset = 3, Mask = 0x04, Shift = 2, Width = 1, Options = new[] { 0, 1 }, Cell = "G4I4",
                    Description = "i-STOP equipped\n1 - มี i-STOP; 0 - ไม่มี i-STOP" },
                new MazdaFeature { Module = "IC", Block = 4, Row = 25, Offset = 2, Mask = 0x30, Shift = 4, Width = 2, Options = new[] { 0, 1, 2, 3 }, Cell = "G4H9",
                    Description = "i-ELOOP\n01 - ปิด i-ELOOP" },
                new MazdaFeature { Module = "SSU", Block = 1, Row = 1, Offset = 1, Mask = 0x10, Shift = 4, Width = 1, Options = new[] { 0, 1 }, Cell = "G1G1",
                    Description = "i-stop (SSU)\n1 - เปิด; 0 - ปิด" },
            };
        }
    }
}
