using DRAVEVIO.Robotics.Paint.Compare;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using EnterpriseDT.Net.Ftp;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    /// <summary>
    /// Metadata for one entry under a FileServices root; sorts directories first, then by name
    /// ignoring case.
    /// </summary>
    public class FileInfo : IComparable
    {
        internal FileInfo(FileServices fileServices, string fullPath, bool isDirectory, long size, DateTime lastModified)
        {
            // Matches the root anywhere in fullPath, not only at the start; with an empty Root
            // every path matches and nothing is stripped.
            if (fullPath.IndexOf(fileServices.Root) != -1)
            {
                this.Path = fullPath.Substring(fileServices.Root.Length);
                // Drops the separator left after the root so Path stays relative, e.g. root
                // "/hd0a" and "/hd0a/prog/a.mod" give "prog/a.mod".
                if (this.Path.StartsWith("/")) this.Path = this.Path.Substring(1);
            }
            else
            {
                this.Path = fullPath;
            }
            // Name is the text after the last '/', or the whole Path when it has no separator.
            if (this.Path.LastIndexOf('/') != -1)
            {
                this.Name = this.Path.Substring(this.Path.LastIndexOf('/') + 1);
            }
            else
            {
                this.Name = this.Path;
            }
            this.FullPath = fullPath;
            this.IsDirectory = isDirectory;
            this.Size = size;
            this.LastModified = lastModified;
            this.FileServices = fileServices;
        }

        public long Size { get; private set; }

        public string Name { get; private set; }

        public string FullPath { get; private set; }

        public string Path { get; private set; }

        public bool IsDirectory { get; private set; }

        public DateTime LastModified { get; private set; }

        public FileServices FileServices { get; private set; }

        public static FileInfo From(FileServices fileServices, FTPFile file)
        {
            // FileServices is passed through, so Path is made relative to that service's root.
            return new FileInfo(fileServices, file.Path, file.Dir, file.Size, file.LastModified);
        }

        public static FileInfo From(File file)
        {
            return new FileInfo(file.FileServices, file.Path, file.IsDirectory, file.Size, file.LastModified);
        }

        int IComparable.CompareTo(object obj)
        {
            // Any non-FileInfo sorts before this one.
            if (!(obj is FileInfo))
                return -1;
            FileInfo other = obj as FileInfo;
            if (this.IsDirectory && !other.IsDirectory)
                return -1;
            if (!this.IsDirectory && other.IsDirectory)
                return 1;
            // Names are lowercased before comparing, so "A.mod" and "a.mod" are equal in sort
            // order.
            return Comparer.Compare(this.Name.ToLower(), other.Name.ToLower());
        }

        public override bool Equals(object obj)
        {
            if (!(obj is FileInfo))
                return base.Equals(obj);
            FileInfo other = obj as FileInfo;
            // Equality compares FullPath exactly, including case.
            return this.FullPath.Equals(other.FullPath);
        }

        public override int GetHashCode()
        {
            // Hashes FullPath, the value Equals compares.
            return this.FullPath.GetHashCode();
        }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Changes only the relative Path; Name and FullPath keep their values.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ChangePath(string path)
        {
            this.Path = path;
        }
    }

    public abstract class FileServicesBase
    {
        public abstract string Name { get; }

        public abstract string Path { get; }

        public abstract bool IsDirectory { get; }

        public abstract long Size { get; }

        public abstract DateTime LastModified { get; }
    }
}

namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    /// <summary>
    /// A file reached through a FileServices; data moves through the streams from GetReadStream and
    /// GetWriteStream.
    /// </summary>
    public abstract class File : FileServicesBase
    {
        public abstract event Handler<File> Changed;

        public virtual event Handler<File> ChangedLowPriority
        {
            // Synchronized locks this instance, so concurrent subscribers do not lose each other's
            // delegates.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this._changedLowPriority += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { this._changedLowPriority -= value; }
        }

        private Handler<File> _changedLowPriority;

        private FileServices _fileServices;

        protected File(FileServices fileServices)
        {
            this._fileServices = fileServices;
            // A do-nothing handler is attached first so the delegate is never null when raised.
            this._changedLowPriority += new Handler<File>(File_ChangedLowPriority);
        }

        private void File_ChangedLowPriority(File sender)
        {

        }

        public override bool IsDirectory
        {
            get { return false; }
        }

        /// <summary>
        /// Takes ownership of the stream and disposes it on every path, including when reading
        /// throws.
        /// </summary>
        public static string ReadToEnd(Stream stream)
        {
            using (Stream stream1 = stream)
            {
                // Null is allowed, logged, and turned into an empty string, so callers cannot tell
                // a missing stream from an empty file.
                if (stream == null)
                {
                    Log.Msg(Log.Severity.Error, typeof(File).ToString() + "::ReadAllText(...): stream is null - failed to obtain ReadStream.'");
                    return String.Empty;
                }

                string buf;
                using (StreamReader sr = new StreamReader(stream))
                {
                    buf = sr.ReadToEnd();
                    sr.Close();
                }
                stream.Close();
                return buf;
            }
        }

        /// <summary>
        /// Returns false only when no write stream could be obtained; exceptions from writing
        /// propagate.
        /// </summary>
        public static bool WriteAllText(File file, string text)
        {
            using (Stream stream = file.GetWriteStream())
            {
                if (stream == null)
                {
                    Log.Msg(Log.Severity.Error, typeof(File).ToString() + "::WriteAllText(...): stream is null - failed to obtain WriteStream on '" + file.Path + "'");
                    return false;
                }
                // Closing the writer also closes the stream; the later Close and Dispose calls are
                // repeats that streams allow.
                using (StreamWriter sw = new StreamWriter(stream))
                {
                    sw.Write(text);
                    sw.Flush();
                    sw.Close();
                }
                stream.Close();
            }
            return true;
        }

        public abstract Stream GetReadStream();

        public abstract Stream GetWriteStream();

        internal FileServices FileServices
        {
            get { return this._fileServices; }
        }
    }

    public class FileServicesFactory
    {
        public FileServicesFactory()
        {
        }
        /// <summary>
        /// Shared by both factory methods so the FTP and IPS services are each built once per
        /// process.
        /// </summary>
        private static object _lockObject = new object();
        private static DRAVEVIO.Robotics.Paint.IO.FileServices.FTP.FtpFileServices _ftpFileServices;
        private static IpsFileService _ipsFileService;

        /// <summary>
        /// Creates a FileServices for accessing controller file system using the FTP client.
        /// </summary>
        /// <param name="host">The IP host name of the controller, e.g. 127.0.0.1 (localhost)</param>
        /// <returns>A file services handle</returns>
        public static FileServices CreateControllerFileServices(string host)
        {
            // Returns the existing instance even if a later call passes a different host; only the
            // first host is used.
            lock (_lockObject)
            {
                if (_ftpFileServices == null)
                {
                    _ftpFileServices = new DRAVEVIO.Robotics.Paint.IO.FileServices.FTP.FtpFileServices(string.Empty, host, "Default User", "<ftp-password>");
                }

                return _ftpFileServices;
            }
        }

        /// <summary>
        /// Obtain the generic distributed HMI FileServices
        /// </summary>
        public static FileServices CreateIpsFileServices()
        {
            // Taking the same lock again in CreateControllerFileServices works because Monitor
            // locks are reentrant on one thread.
            lock (_lockObject)
            {
                //Default value
                string host = Environment.GetEnvironmentVariable("IPS_HOST") ?? "192.168.126.1";

                //Create Ftp first if not already done
                CreateControllerFileServices(host);

                // The IPS service wraps the single shared FTP service, so both see the same
                // connection.
                if (_ipsFileService == null)
                {
                    _ipsFileService = new IpsFileService(_ftpFileServices);
                }
                return _ipsFileService;
            }
        }
    }
}
