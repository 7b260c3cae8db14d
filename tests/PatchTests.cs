using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TortaTra.Tests
{
    public class PatchTests
    {
        static byte[] Tuned(byte[] original)
        {
            var tuned = (byte[])original.Clone();
            tuned[10] ^= 0xFF; tuned[11] ^= 0xFF; tuned[tuned.Length / 2] ^= 0x01; tuned[tuned.Length - 1] ^= 0x80;
            return tuned;
        }

        [Fact]
        public void BuilderCreatesAndSavesAPatchThatRebuildsTheTunedFile()
        {
            string folder = Samples.Folder();
            byte[] original = Samples.Random(2048, 3), tuned = Tuned(original);
            string originalPath = Samples.Write(folder, "ori.bin", original), tunedPath = Samples.Write(folder, "tune.bin", tuned);
            int count;
            string source = PatchCodec.Create(PatchCodec.ReadBin(originalPath), PatchCodec.ReadBin(tunedPath), "ECU-1", out count);
            Assert.Equal(3, count);
            string py = Path.Combine(folder, "STAGE1_CRC" + PatchCodec.Crc(original) + ".py");
            PatchCodec.Save(py, source, originalPath, tunedPath);
            Assert.Equal(tuned, PatchCodec.Apply(original, File.ReadAllText(py)));
            Assert.Throws<IOException>(() => PatchCodec.Save(py, source, originalPath, tunedPath));
        }

        [Fact]
        public void ClientLoadsAManagedLibraryAndExportsTheTunedFile()
        {
            string folder = Samples.Folder(), root = Path.Combine(folder, "data");
            byte[] original = Samples.Random(4096, 4), tuned = Tuned(original);
            string originalPath = Samples.Write(folder, "ori.bin", original), tunedPath = Samples.Write(folder, "tune.bin", tuned);
            int count;
            string source = PatchCodec.Create(original, tuned, "ECU-2", out count), py = Path.Combine(folder, "STAGE1_CRC" + PatchCodec.Crc(original) + ".py");
            PatchCodec.Save(py, source, originalPath, tunedPath);
            new Store(root).Import(py, new Entry { Brand = "MAZDA", Model = "CX-5", Ecu = "ECU-2", Category = "TUNE" });
            var library = ClientLibrary.Load(root, true);
            var patch = library.Files.Single(p => p.Brand == "MAZDA");
            Assert.Equal("STAGE1", patch.Stage);
            Assert.True(patch.Matches(original));
            Assert.False(patch.Matches(Samples.Random(4096, 5)));
            string target = Path.Combine(folder, "out.bin");
            library.Export(patch, originalPath, original, target);
            Assert.Equal(tuned, File.ReadAllBytes(target));
        }

        [Fact]
        public void CrcIsTheZipCrc() { Assert.Equal("CBF43926", PatchCodec.Crc(Encoding.ASCII.GetBytes("123456789"))); }

        [Fact]
        public void CreateRefusesOtherLengthsNoDifferenceAndBadEcuIds()
        {
            int count;
            byte[] original = Samples.Random(64, 6);
            Assert.Throws<InvalidDataException>(() => PatchCodec.Create(original, new byte[65], "ECU", out count));
            Assert.Throws<InvalidDataException>(() => PatchCodec.Create(original, (byte[])original.Clone(), "ECU", out count));
            Assert.Throws<InvalidDataException>(() => PatchCodec.Create(original, Tuned(original), "ECU 1/2", out count));
        }

        [Fact]
        public void ApplyRefusesRunsOutsideAndAnotherTarget()
        {
            byte[] original = Samples.Random(64, 7);
            int count;
            string source = PatchCodec.Create(original, Tuned(original), "ECU", out count);
            Assert.Throws<InvalidDataException>(() => PatchCodec.Apply(original, "PATCHES = [\n    (0x0000003F, \"0102\"),\n]\n"));
            Assert.Throws<InvalidDataException>(() => PatchCodec.Apply(original, source.Replace("(0x0000000A, \"", "(0x0000000B, \"")));
        }

        [Fact]
        public void SaveRefusesFilesChangedSinceCreate()
        {
            string folder = Samples.Folder();
            byte[] original = Samples.Random(256, 8);
            string originalPath = Samples.Write(folder, "ori.bin", original), tunedPath = Samples.Write(folder, "tune.bin", Tuned(original));
            int count;
            string source = PatchCodec.Create(original, Tuned(original), "ECU", out count), py = Path.Combine(folder, "p.py");
            File.WriteAllBytes(tunedPath, original.Select(b => (byte)~b).ToArray());
            Assert.Throws<InvalidDataException>(() => PatchCodec.Save(py, source, originalPath, tunedPath));
            Assert.False(File.Exists(py));
        }
    }
}
