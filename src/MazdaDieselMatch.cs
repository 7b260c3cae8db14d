/*
 * Plain data holder with a row count, two integer arrays and a software string.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TortaTra {
public sealed class MazdaDieselMatch {
  public int Rows;
  public int[] Starts, Codes;
  public string Software;
}
}
