/*
 * Drives a local-folder file service rooted in a fresh temporary directory and checks its
 * creating, writing, listing, reading and deleting against direct disk access. One test walks a
 * subfolder through its whole life cycle, a helper checks that three read paths agree, and two
 * more tests fix the refusal of paths outside the root and the order of a sorted listing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DRAVEVIO.Robotics.Paint.IO.FileServices.Local;
using Xunit;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.Tests
{
    public class LocalFileServicesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temporary root and
        /// cannot see another test's files.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("local-fs").FullName;

        [Fact]
        public void WritesListsReadsAndDeletesInALocalFolder()
        {
            LocalFileServices fs = new LocalFileServices(_root);

            FileInfo created = fs.CreateDirectory("sub");
            Assert.True(created.IsDirectory);
            Assert.Equal("sub", created.Name);
            Assert.Equal("sub", fs.GetDirectory("sub").Path);
            Assert.Single(new HashSet<FileInfo> { created, fs.GetDirectory("sub") });
            Assert.Null(fs.GetDirectory("missing"));
            // Writing "abcdef" and then "xy" must read back as "xy", not "xydef", so a second
            // write replaces the earlier content.
            Assert.True(File.WriteAllText(fs.CreateFile("sub/a.mod"), "abcdef"));
            Assert.True(File.WriteAllText(fs.GetFile("sub/a.mod"), "xy"));
            Assert.Equal("xy", System.IO.File.ReadAllText(Path.Combine(_root, "sub", "a.mod")));
            fs.Put("sub/b.txt", new MemoryStream(Encoding.ASCII.GetBytes("b")));

            // Listings include a ".." entry, but GetFiles with an empty pattern returns only the
            // two files, with paths relative to the root.
            Assert.Equal(new[] { "..", "a.mod", "b.txt" }, fs.GetDir("sub").Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(new[] { "sub/a.mod", "sub/b.txt" }, fs.GetFiles("sub", "").Select(f => f.Path).OrderBy(n => n));
            Assert.Equal("sub/a.mod", fs.GetFiles("sub", "*.mod").Single().Path);
            Assert.Equal("sub", fs.GetDirectories("").Single(f => f.Name != "..").Path);
            AssertReadsBack(fs, "sub/a.mod", "xy");
            // A second handle holds the file open for writing, and GetBytes must still succeed, so
            // its read has to allow shared access.
            using (new FileStream(Path.Combine(_root, "sub", "a.mod"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                Assert.Equal(Encoding.ASCII.GetBytes("xy"), fs.GetBytes("sub/a.mod"));
            }
            Assert.True(fs.DirectoryExists("sub"));

            fs.DeleteFile("sub/a.mod");
            fs.DeleteFile("sub/b.txt");
            Assert.False(fs.FileExists("sub/a.mod"));
            Assert.True(fs.DeleteDirectory("sub"));
            Assert.False(Directory.Exists(Path.Combine(_root, "sub")));
        }

        /// <summary>
        /// Reads a file back through Get, GetBytes and GetFile.
        /// </summary>
        internal static void AssertReadsBack(FileServices fs, string path, string text)
        {
            Assert.Equal(text, new StreamReader(fs.Get(path)).ReadToEnd());
            Assert.Equal(Encoding.ASCII.GetBytes(text), fs.GetBytes(path));
            Assert.Equal(text, File.ReadToEnd(fs.GetFile(path).GetReadStream()));
            Assert.True(fs.FileExists(path));
        }

        [Fact]
        public void PathLeavingTheRootIsRefused()
        {
            LocalFileServices fs = new LocalFileServices(_root);

            Assert.Throws<DirectoryNotFoundException>(() => fs.Get("../secret.txt"));
            // The escape is reported even with a null stream, so the path check does not depend on
            // the stream.
            Assert.Throws<DirectoryNotFoundException>(() => fs.Put("../secret.txt", null));
        }

        [Fact]
        public void SortedListingPutsDirectoriesFirstThenNamesIgnoringCase()
        {
            LocalFileServices fs = new LocalFileServices(_root);
            fs.CreateDirectory("Zdir");
            fs.CreateDirectory("cdir");
            // A null stream still creates an entry, as the listing below shows.
            fs.Put("B.txt", null);
            fs.Put("a.txt", null);

            List<FileInfo> listing = fs.GetDir("").ToList();
            listing.Sort();

            // Directories come after ".." and before files, and "cdir" precedes "Zdir" because
            // case is ignored.
            Assert.Equal(new[] { "..", "cdir", "Zdir", "a.txt", "B.txt" }, listing.Select(f => f.Name));
        }
    }
}
