/*
 * Declares two private plain-field holders: one for a row count with integer start and code
 * arrays, one for byte tables with a prefix and suffix.
 */
namespace TortaTra
{
    public static partial class MazdaDieselS55W
    {
        private sealed class Layout
        {
            public int Rows;
            public int[] Starts;
            public int[] Codes;
        }

        private sealed class Template
        {
            public int Layout;
            public byte[][] Tables;
            public byte[] Prefix;
            public byte[] Suffix;
        }
    }
}
