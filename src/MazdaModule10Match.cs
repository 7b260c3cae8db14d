/*
 * Holds one match result: a start offset, row count and software string.
 */
using System.Windows.Forms;
using System.Security.Cryptography;
namespace TortaTra {
public sealed class MazdaModule10Match {
    public int Start;
    public int Rows;
    public string Software;
}
}
