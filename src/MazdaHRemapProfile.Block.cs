/*
 * Defines a nested record of one patch region: a start index, three byte arrays decoded from
 * Base64 text, an anchor offset and an integer patch list.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TortaTra
{
    public static partial class MazdaHRemapProfile
    {
        private sealed class Block
        {
            public int Start; public int AnchorOffset; public byte[] Before; public byte[] After; public byte[] Anchor; public int[] Patch;
            /// <summary>
            /// Decoding runs in the constructor, so malformed Base64 throws FormatException there;
            /// the patch array is stored as given, not copied.
            /// </summary>
            public Block(int start,string before,string after,int anchorOffset,string anchor,int[] patch){Start=start;Before=Convert.FromBase64String(before);After=Convert.FromBase64String(after);AnchorOffset=anchorOffset;Anchor=Convert.FromBase64String(anchor);Patch=patch;}
        }
    }
}
