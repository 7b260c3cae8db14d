using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TortaTra.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ImportExportVerifyAndReopen()
        {
            string folder = Samples.Folder(), root = Path.Combine(folder, "data");
            byte[] bytes = Samples.Random(4096, 1);
            var store = new Store(root);
            store.Import(Samples.Write(folder, "ori.bin", bytes), new Entry { Brand = "MAZDA", Model = "CX-5", Category = "ORI" });
            var reopened = new Store(root);
            var entry = reopened.Catalog.Files.Single();
            Assert.Equal("ori.bin", entry.Name);
            Assert.Equal(Store.Hash(reopened.Payload(entry)), entry.Hash);
            string target = Path.Combine(folder, "out.bin");
            reopened.Export(entry, target);
            Assert.Equal(bytes, File.ReadAllBytes(target));
        }

        [Fact]
        public void WithinTellsInsideFromBeside()
        {
            string root = Samples.Folder();
            Assert.True(Store.Within(root, root + Path.DirectorySeparatorChar));
            Assert.True(Store.Within(Path.Combine(root, "files", "a.bin"), root));
            Assert.False(Store.Within(root + "x", root));
            Assert.False(Store.Within(Path.GetDirectoryName(root), root));
        }

        [Fact]
        public void ExportRefusesTheLibraryAnExistingFileAndADamagedPayload()
        {
            string folder = Samples.Folder();
            var store = new Store(Path.Combine(folder, "data"));
            store.Import(Samples.Write(folder, "a.bin", Samples.Random(100, 2)), new Entry { Brand = "B", Model = "M", Category = "TUNE" });
            var entry = store.Catalog.Files[0];
            Assert.Throws<IOException>(() => store.Export(entry, Path.Combine(store.Root, "files", "copy.bin")));
            string existing = Samples.Write(folder, "existing.bin", new byte[] { 9 });
            Assert.Throws<IOException>(() => store.Export(entry, existing));
            Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(existing));
            File.WriteAllBytes(store.Payload(entry), new byte[] { 1, 2, 3 });
            string target = Path.Combine(folder, "damaged.bin");
            Assert.Throws<InvalidDataException>(() => store.Export(entry, target));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void EmptyFilesAndDamagedCatalogsAreRefused()
        {
            string folder = Samples.Folder();
            var store = new Store(Path.Combine(folder, "data"));
            Assert.Throws<InvalidDataException>(() => store.Import(Samples.Write(folder, "empty.bin", new byte[0]), new Entry()));
            Assert.Empty(store.Catalog.Files);
            Assert.Empty(Directory.GetFiles(Path.Combine(store.Root, "files")));
            File.WriteAllText(Path.Combine(store.Root, "catalog.xml"), "<Catalog><Files>");
            Assert.ThrowsAny<Exception>(() => new Store(store.Root));
        }
    }
}
