using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.Tests
{
    /// <summary>
    /// Runs stubs/controller-ftp.sh on a fresh folder for the tests of the "controller ftp"
    /// collection, and points IPS_HOST at it.
    /// </summary>
    public sealed class ControllerFtpFixture : IDisposable
    {
        private readonly Process _server;

        public ControllerFtpFixture()
        {
            Root = Directory.CreateTempSubdirectory("controller-ftp").FullName;
            // This is set before any test calls CreateIpsFileServices, which reads IPS_HOST to
            // choose its host.
            Environment.SetEnvironmentVariable("IPS_HOST", "127.0.0.1");
            string dir = AppContext.BaseDirectory;
            while (!System.IO.File.Exists(Path.Combine(dir, "stubs", "controller-ftp.sh")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            ProcessStartInfo start = new ProcessStartInfo("bash");
            start.ArgumentList.Add(Path.Combine(dir, "stubs", "controller-ftp.sh"));
            start.ArgumentList.Add(Root);
            _server = Process.Start(start);
            Assert.True(Wait(() => Answers(), 10), "the controller FTP stand-in did not start");
            // If port 21 answers but our process has already exited, the connection reached some
            // other server.
            Assert.False(_server.HasExited, "port 21 is taken by another server");
        }

        /// <summary>
        /// The folder the server serves as "/".
        /// </summary>
        public string Root { get; private set; }

        public static bool Wait(Func<bool> condition, int seconds)
        {
            // Checks the condition first and then every 200 ms. It returns false once a failed
            // check happens after the deadline.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        private static bool Answers()
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", 21))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started through bash, not only the shell.
            _server.Kill(true);
            _server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("controller ftp")]
    public class ControllerFtpCollection : ICollectionFixture<ControllerFtpFixture>
    {
    }
}
