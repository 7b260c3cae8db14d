using System;

namespace TortaTra
{
    public static partial class MazdaRemapProcessor
    {
        private sealed class Block
        {
            public int Start;
            public int AnchorOffset;
            public byte[] Before;
            public byte[] After;
            public byte[] Anchor;
            public int[] Patch;

            public Block(int s, string a, string b, int o, string anchor, int[] patch)
            {
                Start = s;
                // Convert.FromBase64String throws FormatException on malformed text, so one bad
                // string fails the whole Block at construction.
                Before = Convert.FromBase64String(a);
                After = Convert.FromBase64String(b);
                AnchorOffset = o;
                Anchor = Convert.FromBase64String(anchor);
                // Stores the caller's array itself, so later changes to that array show through
                // Patch.
                Patch = patch;
            }
        }
    }
}
