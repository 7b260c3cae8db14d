// STAND-IN: the Mazda REMAP / DPF calibration maps are not in the project and no source here
// can supply them. The map data below is left empty and the map-dependent members match nothing:
// every REMAP or DPF run on a file is refused with an InvalidDataException, as the code's own
// refusals are. Replace this file with the real map tables to enable those jobs.
using System.IO;

namespace TortaTra
{
    public static partial class MazdaDpfProcessor
    {
        public static ProcessResult Process(byte[] data)
        {
            throw new InvalidDataException("ยังไม่มีแมป DPF ต้นแบบในโปรแกรมนี้ จึงยังไม่ได้แก้ไฟล์");
        }

        public static bool MapsMatch(byte[] data) { return false; }

        public static bool Normalize3793(byte[] data) { return false; }
    }

    public static class MazdaERemapProfile
    {
        public static int MatchedBlockCount(byte[] data) { return 0; }

        public static bool MapsMatch(byte[] data) { return false; }

        public static ProcessResult Process(byte[] data)
        {
            throw new InvalidDataException("ยังไม่มีแมป REMAP ชุด E ในโปรแกรมนี้ จึงยังไม่ได้แก้ไฟล์");
        }
    }

    public static partial class MazdaHRemapProfile
    {
        static MazdaHRemapProfile() { Blocks = new Block[0]; }
    }

    public static partial class MazdaRemapTransfer
    {
        static MazdaRemapTransfer() { B = new Map[0]; H = new Map[0]; E = new Map[0]; }
    }
}
