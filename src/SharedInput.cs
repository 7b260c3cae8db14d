/*
 * Reads a file another program may still be writing, returning bytes only when two back-to-back
 * reads produce the same SHA-256.
 */
using System.IO;
using System.Security.Cryptography;

namespace TortaTra
{
    public static class SharedInput
    {
        static byte[] ReadOnce(string path, int maximum)
        {
            // Sharing ReadWrite and Delete lets the open succeed while another process holds the
            // file for writing; equal length before and after the read is required.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long size = stream.Length;
                if (size <= 0 || size > maximum) throw new InvalidDataException("ขนาดไฟล์ไม่รองรับ");
                byte[] data = Wire.ReadLimited(stream, maximum);
                if (stream.Length != size || data.Length != size) throw new IOException("ไฟล์กำลังเปลี่ยนระหว่างอ่าน");
                return data;
            }
        }

        public static byte[] ReadStable(string path, int maximum = Wire.MaxBytes)
        {
            IOException last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    byte[] first = ReadOnce(path, maximum), second = ReadOnce(path, maximum);
                    if (Wire.Hash(first) == Wire.Hash(second)) return second;
                    last = new IOException("ไฟล์กำลังเปลี่ยนระหว่างอ่าน");
                }
                catch (InvalidDataException) { throw; }
                catch (IOException error) { last = error; }
                if (attempt < 2) System.Threading.Thread.Sleep(50);
            }
            throw new IOException("ยังอ่านไฟล์ร่วมไม่ได้: ไฟล์กำลังบันทึกหรือโปรแกรมอื่นล็อกแบบไม่ให้แชร์ กรุณารอให้บันทึกเสร็จแล้วเปิดใหม่", last);
        }
    }
}
