using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DRAVEVIO.Robotics.Paint.IO.FileServices.FTP;
using EnterpriseDT.Net.Ftp;
using Xunit;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.Tests
{
    [Collection("controller ftp")]
    public class FtpFileServicesTests
    {
        private readonly ControllerFtpFixture _server;
        /// <summary>
        /// The factory returns the same cached instance on every call, whatever host is passed
        /// after the first.
        /// </summary>
        private readonly FileServices _fs = FileServicesFactory.CreateControllerFileServices("127.0.0.1");

        public FtpFileServicesTests(ControllerFtpFixture server)
        {
            _server = server;
        }

        private string OnServer(string path)
        {
            // Maps a path relative to the FTP root onto the temporary folder the server serves,
            // for checks that go around FTP.
            return Path.Combine(_server.Root, path);
        }

        [Fact]
        public void WritesListsReadsAndDeletesControllerFiles()
        {
            Directory.CreateDirectory(OnServer("files/sub"));
            _fs.Put("files/a.mod", new MemoryStream(Encoding.ASCII.GetBytes("MODULE a")));
            File created = _fs.CreateFile("files/b.txt");
            Assert.True(File.WriteAllText(created, "hello"));
            // A second write must replace the content, not append to it: the file ends up holding
            // only "hi", two bytes.
            Assert.True(File.WriteAllText(created, "hi"));
            Assert.Equal("hi", System.IO.File.ReadAllText(OnServer("files/b.txt")));
            Assert.Equal(2, created.Size);
            DateTime stamp = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            System.IO.File.SetLastWriteTimeUtc(OnServer("files/b.txt"), stamp);
            // Size and LastModified reflect the server's current state: the timestamp set on disk
            // after the write is what comes back.
            Assert.Equal(stamp, created.LastModified);

            Assert.Equal(new[] { "a.mod", "b.txt", "sub" }, _fs.GetDir("files").Select(f => f.Name).OrderBy(n => n));
            // An empty search pattern lists every file but no directories. "*.MOD" matches "a.mod"
            // regardless of case.
            Assert.Equal(new[] { "files/a.mod", "files/b.txt" }, _fs.GetFiles("files", "").Select(f => f.Path).OrderBy(n => n));
            Assert.Equal("files/a.mod", _fs.GetFiles("files", "*.MOD").Single().Path);
            Assert.Equal("files/sub", _fs.GetDirectories("files").Single().Path);
            LocalFileServicesTests.AssertReadsBack(_fs, "files/a.mod", "MODULE a");
            Assert.False(_fs.FileExists("files/none.mod"));

            _fs.DeleteFile("files/a.mod");
            Assert.False(System.IO.File.Exists(OnServer("files/a.mod")));
        }

        [Fact]
        public void CreatesFindsAndDeletesControllerDirectories()
        {
            Assert.Equal("dirs", _fs.CreateDirectory("dirs").Name);
            FileInfo inner = _fs.CreateDirectory("dirs/inner");
            Assert.True(inner.IsDirectory);
            Assert.Equal("dirs/inner", inner.Path);
            Assert.Equal("dirs/inner", _fs.GetDirectory("dirs/inner").Path);
            Assert.Null(_fs.GetDirectory("dirs/none"));
            // Put with a null stream still creates the file, as the on-disk check below confirms.
            // This gives DeleteDirectory a tree with files to remove.
            _fs.Put("dirs/x.txt", null);
            _fs.Put("dirs/inner/y.txt", null);
            Assert.True(System.IO.File.Exists(OnServer("dirs/inner/y.txt")));
            Assert.True(_fs.DirectoryExists("dirs/inner"));
            Assert.False(_fs.DirectoryExists("dirs/none"));

            // DeleteDirectory removes the folder together with its files and subfolder.
            Assert.True(_fs.DeleteDirectory("dirs"));
            Assert.False(Directory.Exists(OnServer("dirs")));
        }

        [Fact]
        public void ChangedIsCalledWhileSubscribedWhenTheFileChangesOnTheController()
        {
            _fs.Put("watched.txt", new MemoryStream(Encoding.ASCII.GetBytes("1")));
            File file = _fs.GetFile("watched.txt");
            int changed = 0;
            int changedLowPriority = 0;
            Handler<File> onChanged = f => Interlocked.Increment(ref changed);
            Handler<File> onChangedLowPriority = f => Interlocked.Increment(ref changedLowPriority);
            file.Changed += onChanged;
            file.ChangedLowPriority += onChangedLowPriority;

            // Changes the content and moves the timestamp ahead by the given minutes, so each
            // change gets a distinct modification time.
            ChangeOnServer("watched.txt", 1);
            Assert.True(ControllerFtpFixture.Wait(() => changed > 0 && changedLowPriority > 0, 15));

            file.Changed -= onChanged;
            file.ChangedLowPriority -= onChangedLowPriority;
            int seen = changed;
            ChangeOnServer("watched.txt", 2);
            // After unsubscribing, a further change during four seconds must not reach Changed.
            Thread.Sleep(4000);
            Assert.Equal(seen, changed);
        }

        private void ChangeOnServer(string path, int minutes)
        {
            System.IO.File.WriteAllText(OnServer(path), minutes.ToString());
            System.IO.File.SetLastWriteTimeUtc(OnServer(path), DateTime.UtcNow.AddMinutes(minutes));
        }

        [Fact]
        public void IdleConnectionIsQuitAndNewCredentialsTakeEffectAtTheNextLogin()
        {
            FtpFileServices ftp = (FtpFileServices)_fs;
            // Seven seconds of calls, one second apart, keep the connection open, so the idle quit
            // only follows once use stops.
            for (int second = 0; second < 7; second++)
            {
                _fs.GetDir("");
                Thread.Sleep(1000);
                Assert.True(ftp.Connected);
            }
            Assert.True(ControllerFtpFixture.Wait(() => !ftp.Connected, 10));
            _fs.GetDir("");
            Assert.True(ftp.Connected);

            // New credentials drop the current connection. The next call logs in with them, and
            // the server refuses with FTP reply 530.
            _fs.SetCredentials("Default User", "wrong");
            Assert.True(ControllerFtpFixture.Wait(() => !ftp.Connected, 10));
            Assert.Equal(530, Assert.Throws<FTPException>(() => _fs.GetDir("")).ReplyCode);
            // Restores the working password so later tests on the shared instance can still log
            // in.
            _fs.SetCredentials("Default User", "<ftp-password>");
            Assert.NotNull(_fs.GetDir(""));
        }

        [Fact]
        public void IpsFolderOfTheControllerIsReachedThroughTheFactory()
        {
            // The IPS service works below ipsdata/node1 on the controller, as the on-disk checks
            // below show. The folder is created up front.
            Directory.CreateDirectory(OnServer("ipsdata/node1"));
            FileServices ips = FileServicesFactory.CreateIpsFileServices();
            Assert.Equal("IPS - FTP - ", ips.CommunicationType);

            ips.Put("a.txt", new MemoryStream(Encoding.ASCII.GetBytes("ips")));
            ips.CreateFile("b.mod");
            ips.CreateDirectory("sub");
            Assert.Equal("ips", System.IO.File.ReadAllText(OnServer("ipsdata/node1/a.txt")));
            Assert.True(System.IO.File.Exists(OnServer("ipsdata/node1/b.mod")));
            Assert.True(Directory.Exists(OnServer("ipsdata/node1/sub")));
            // Paths from the IPS service are relative to its own folder, not to the FTP root.
            Assert.Equal(new[] { "a.txt", "b.mod" }, ips.GetFiles("", "").Select(f => f.Path).OrderBy(n => n));
            Assert.Equal("sub", ips.GetDirectories("").Single().Path);
            LocalFileServicesTests.AssertReadsBack(ips, "a.txt", "ips");
            Assert.True(ips.DirectoryExists("sub"));
            Assert.Equal("sub", ips.GetDirectory("sub").Path);

            ips.DeleteFile("a.txt");
            Assert.True(ips.DeleteDirectory("sub"));
            Assert.False(System.IO.File.Exists(OnServer("ipsdata/node1/a.txt")));
            Assert.False(Directory.Exists(OnServer("ipsdata/node1/sub")));
        }

        [Fact]
        public void PathLeavingTheRootIsRefused()
        {
            // A ".." segment is refused with DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => _fs.GetDir("../etc"));
        }
    }
}
