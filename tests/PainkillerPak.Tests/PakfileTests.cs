/*
 * Tests for Pakfile run under xUnit, each with its own temporary folder that is deleted
 * afterwards. Helpers write small source files with known text, build and save paks from them, and
 * reopen the saved file so later checks read what is on disk rather than what is held in memory.
 * Contents extracts every resource and joins name and text, so one assertion checks order, names
 * and bytes together. The tests cover creating, listing, a hand-built uncompressed pak,
 * extraction, insertion, renaming, replacing, deleting and the errors raised on bad input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PainkillerPak;
using Xunit;

namespace PainkillerPak.Tests
{
    public sealed class PakfileTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps tests apart; xUnit builds a fresh instance for each test
        /// and calls Dispose after it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pktest-" + Guid.NewGuid());

        public PakfileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Recursive, so sources, extracted trees and paks written during the test all go.
            Directory.Delete(dir, true);
        }

        private string Local(string Name, string Content)
        {
            string path = Path.Combine(dir, "in", Name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, Content);
            return path;
        }

        // Creates and saves a pak holding the given names with their names as contents, then opens it anew
        private Pakfile SavedPak(params string[] Names)
        {
            Pakfile created = Pakfile.Create(Path.Combine(dir, "test.pak"));
            foreach (string name in Names)
            {
                // The slash becomes an underscore so every source file sits directly in the "in"
                // folder; its text is the resource name, so Contents yields "name=name" for these.
                created.AddResource(Local(name.Replace('/', '_'), name), name);
            }
            created.Save();
            // Reopening makes the caller see only what Save wrote.
            return Reopen(created);
        }

        private static Pakfile Reopen(Pakfile Pak)
        {
            Pakfile opened = new Pakfile();
            opened.Open(Pak.Filename);
            return opened;
        }

        // Extracts every resource and returns "name=content" for each
        private string[] Contents(Pakfile Pak)
        {
            List<string> result = new List<string>();
            string[] names = Pak.ResourceNames;
            for (int i = 0; i < names.Length; i++)
            {
                // Files are named by index, so a resource name with folders, or one ending in "/",
                // never decides the path.
                string file = Path.Combine(dir, "contents", i + ".bin");
                Pak.ExtractResource(names[i], file);
                result.Add(names[i] + "=" + File.ReadAllText(file));
            }
            return result.ToArray();
        }

        [Fact]
        public void CreateAndSave_WritesCompressedPak()
        {
            string path = Path.Combine(dir, "new.pak");
            Pakfile pak = Pakfile.Create(path);
            pak.AddResource(Local("a.txt", "alpha"), "Data/a.txt");
            Assert.Equal(path, pak.Filename);
            Assert.True(pak.Changed);

            pak.Save();

            Assert.False(pak.Changed);
            // The first byte is the one the hand-built uncompressed pak writes as false; a saved
            // pak from Create has it set.
            Assert.Equal(1, File.ReadAllBytes(path)[0]);
            Assert.Equal(new[] { "Data/a.txt=alpha" }, Contents(Reopen(pak)));
        }

        [Fact]
        public void Open_ListsNamesAndSizes()
        {
            Pakfile pak = Pakfile.Create(Path.Combine(dir, "test.pak"));
            pak.AddResource(Local("big.txt", new string('x', 5000)), "Data/big.txt");
            pak.AddResource(Local("small.txt", "hi"), "small.txt");
            pak.Save();

            Pakfile opened = Reopen(pak);

            Assert.Equal(new[] { "Data/big.txt", "small.txt" }, opened.ResourceNames);
            Resource[] files = opened.ResourceFiles;
            Assert.Equal("Data/big.txt", files[0].Name);
            Assert.Equal(5000, files[0].Size);
            // 5000 repeated characters must compress below their size yet still take at least one
            // byte.
            Assert.InRange(files[0].CompressedSize, 1, 4999);
            Assert.Equal(2, files[1].Size);
        }

        [Fact]
        public void Open_UncompressedPak_DecodesNamesByPosition()
        {
            // names encoded by hand with the code table: "a.txt" at index 0, "Data/b.lua" at index 1
            byte[] name0 = { 0x6B, 0x22, 0x7A, 0x68, 0x66 };
            // Bytes taken as given by the comment above; the test checks that Open decodes them to
            // the listed names.
            byte[] name1 = { 0x51, 0x76, 0x6D, 0x7A, 0x32, 0x7D, 0x0F, 0x4F, 0x50, 0x46 };
            string path = Path.Combine(dir, "plain.pak");
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // Header: one flag byte plus one int, 5 bytes, so the data that follows starts at
                // offset 5.
                writer.Write(false);
                // The int is where the table starts: 5 header bytes plus the 7 data bytes gives
                // 12.
                writer.Write(5 + 3 + 4);
                writer.Write(Encoding.ASCII.GetBytes("onetwo!"));
                writer.Write(2);
                // "one" occupies bytes 5 to 7 and "two!" bytes 8 to 11, matching these offsets and
                // sizes.
                foreach (var (name, offset, size) in new[] { (name0, 5, 3), (name1, 8, 4) })
                {
                    writer.Write(name.Length);
                    writer.Write(name);
                    writer.Write(offset);
                    writer.Write(size);
                    // Two equal size fields per entry, as nothing here is compressed.
                    writer.Write(size);
                }
            }
            Pakfile pak = new Pakfile();
            pak.Open(path);

            Assert.Equal(new[] { "a.txt=one", "Data/b.lua=two!" }, Contents(pak));
        }

        [Fact]
        public void Extract_ByNameAndIndex_KeepsFolderTreeAndRaisesEvent()
        {
            Pakfile pak = SavedPak("Data/a.txt", "Scripts/b.lua");
            List<string> events = new List<string>();
            pak.OnExtraction += e => events.Add(e.ResourceIndex + ":" + e.ResourceName);

            pak.ExtractResources(pak.ResourceNames, Path.Combine(dir, "byname"));
            pak.ExtractResources(new[] { 0, 1 }, Path.Combine(dir, "byindex"));
            pak.ExtractResource(1, Path.Combine(dir, "one.lua"));

            foreach (string target in new[] { "byname", "byindex" })
            {
                Assert.Equal("Data/a.txt", File.ReadAllText(Path.Combine(dir, target, "Data", "a.txt")));
                Assert.Equal("Scripts/b.lua", File.ReadAllText(Path.Combine(dir, target, "Scripts", "b.lua")));
            }
            Assert.Equal("Scripts/b.lua", File.ReadAllText(Path.Combine(dir, "one.lua")));
            // Both list calls raise one event per resource, and the single extraction by index
            // raises one more, so five events arrive in call order.
            Assert.Equal(new[] { "0:Data/a.txt", "1:Scripts/b.lua", "0:Data/a.txt", "1:Scripts/b.lua", "1:Scripts/b.lua" }, events);
        }

        [Fact]
        public void Extract_UnsavedEmptyAndFolderResourcesAndBareFileName()
        {
            Pakfile pak = SavedPak("a.txt");
            pak.AddResource(Local("new.txt", "unsaved"), "new.txt");
            pak.AddResource(Local("empty.txt", ""), "empty.txt");
            // Resources added but not yet saved still extract, and an empty source gives empty
            // content.
            Assert.Equal(new[] { "a.txt=a.txt", "new.txt=unsaved", "empty.txt=" }, Contents(pak));

            pak.Save();
            Assert.Equal(new[] { "a.txt=a.txt", "new.txt=unsaved", "empty.txt=" }, Contents(Reopen(pak)));

            // A name ending in "/" is at index 3 here; extracting it to a file path makes no file,
            // while extracting it into a tree makes the Data folder.
            pak.AddResource(Local("folder", ""), "Data/");
            string folder = Path.Combine(dir, "folder");
            pak.ExtractResource("Data/", folder);
            Assert.False(File.Exists(folder));
            pak.ExtractResources(new[] { 3 }, Path.Combine(dir, "tree"));
            Assert.True(Directory.Exists(Path.Combine(dir, "tree", "Data")));

            // A bare name with no folder part is written into the current directory, so it is
            // deleted right after.
            string bare = "pktest-" + Guid.NewGuid() + ".txt";
            pak.ExtractResource("a.txt", bare);
            Assert.Equal("a.txt", File.ReadAllText(bare));
            File.Delete(bare);
        }

        [Fact]
        public void AddAndInsert_KeepsOrderNamesAndContents()
        {
            Pakfile pak = SavedPak("a.txt", "b.txt");
            // Index 1 puts c between a and b; the next call inserts d and e in front of
            // everything.
            pak.AddResource(Local("c.txt", "c"), "c.txt", 1);
            pak.AddResources(new[] { Local("d.txt", "d"), Local("e.txt", "e") }, new[] { "d.txt", "e.txt" }, 0);
            string end = Local("f.txt", "f");
            // With no name given, the source path itself becomes the name, with backslashes turned
            // into forward slashes as the expected list shows.
            pak.AddResource(end);
            string[] expected = { "d.txt=d", "e.txt=e", "a.txt=a.txt", "c.txt=c", "b.txt=b.txt", end.Replace('\\', '/') + "=f" };
            Assert.Equal(expected, Contents(pak));

            pak.Save();

            Assert.Equal(expected, Contents(Reopen(pak)));
        }

        [Fact]
        public void Rename_ByNameAndIndex()
        {
            Pakfile pak = SavedPak("a.txt", "b.txt", "c.txt");
            pak.RenameResource("a.txt", "Data/first.txt");
            pak.RenameResources(new[] { 2 }, new[] { "third.txt" });
            pak.Save();

            Assert.Equal(new[] { "Data/first.txt=a.txt", "b.txt=b.txt", "third.txt=c.txt" }, Contents(Reopen(pak)));
        }

        [Fact]
        public void Replace_ByNameAndIndex()
        {
            Pakfile pak = SavedPak("a.txt", "b.txt", "c.txt");
            pak.ReplaceResource("a.txt", Local("new-a", "replaced a"));
            pak.ReplaceResources(new[] { 2 }, new[] { Local("new-c", "replaced c") });
            pak.Save();

            Assert.Equal(new[] { "a.txt=replaced a", "b.txt=b.txt", "c.txt=replaced c" }, Contents(Reopen(pak)));
        }

        [Fact]
        public void Delete_ByNameAndIndex_RenamesFollowersOnSave()
        {
            // From a, b, c, d: deleting a, then index 2, still removes c, not d, so index-based
            // calls here are not shifted by the earlier deletion.
            Pakfile pak = SavedPak("a.txt", "b.txt", "c.txt", "d.txt");
            pak.DeleteResource("a.txt");
            pak.DeleteResources(new[] { 2 });
            Assert.Equal(new[] { "b.txt", "d.txt" }, pak.ResourceNames);

            pak.Save();

            Assert.Equal(new[] { "b.txt=b.txt", "d.txt=d.txt" }, Contents(Reopen(pak)));
        }

        [Fact]
        public void BadInput_ThrowsPakException()
        {
            Pakfile empty = new Pakfile();
            // A Pakfile never created or opened has nothing to list or save.
            Assert.Throws<PakException>(() => empty.ResourceNames);
            Assert.Throws<PakException>(() => empty.Save());
            Assert.Throws<PakException>(() => empty.Open(Path.Combine(dir, "missing.pak")));

            Pakfile pak = SavedPak("a.txt");
            string file = Path.Combine(dir, "out.txt");
            Assert.Throws<PakException>(() => pak.AddResource(null));
            // The pak has one resource, so 2 lies past any valid position, as do 1 and -1 below.
            Assert.Throws<PakException>(() => pak.AddResource(file, "x", 2));
            Assert.Throws<PakException>(() => pak.ExtractResource("", file));
            Assert.Throws<PakException>(() => pak.ExtractResource(1, file));
            Assert.Throws<PakException>(() => pak.RenameResource(-1, "x"));
            Assert.Throws<PakException>(() => pak.ReplaceResource(1, file));
            Assert.Throws<PakException>(() => pak.DeleteResource(1));
            // Lists of different lengths are rejected.
            Assert.Throws<PakException>(() => pak.RenameResources(new[] { "a.txt" }, new string[0]));
            Assert.Throws<PakException>(() => pak.ExtractResources(new[] { 0 }, new string[0]));

            // a corrupt pak: the stored size of "a.txt" (5 bytes) made smaller, then larger
            byte[] bytes = File.ReadAllBytes(pak.Filename);
            // The real size is 5; both a smaller and a larger stored size must make extraction
            // fail.
            foreach (byte size in new byte[] { 2, 50 })
            {
                // The int at byte 1 is where the table starts; going by the layout built by hand
                // above, 4 bytes of count, 4 of name length, 5 of name and 4 of offset make 17,
                // landing on the low byte of the size.
                bytes[BitConverter.ToInt32(bytes, 1) + 17] = size;
                File.WriteAllBytes(pak.Filename, bytes);
                Assert.Throws<PakException>(() => Reopen(pak).ExtractResource(0, file));
            }
        }
    }
}
