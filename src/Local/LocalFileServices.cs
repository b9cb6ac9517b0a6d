/*
 * Serves files and directories from a folder on local disk through the FileServices base type. The
 * constructor sets a root that ends in a forward slash. Most members turn caller paths into disk
 * paths by prefixing that root through CheckPath, while Get and Put join it through GetFullPath
 * instead. Reads copy the whole file into a rewound MemoryStream, and writes overwrite the target
 * from a caller stream. Listings return FileInfo entries with forward-slash paths: directories
 * first, led by a '..' entry, then files.
 */
namespace DRAVEVIO.Robotics.Paint.IO.FileServices.Local
{
    using DRAVEVIO.Robotics.Paint.IO.FileServices;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using FileInfo = DRAVEVIO.Robotics.Paint.IO.FileServices.FileInfo;

    public class LocalFileServices : FileServices
    {
        /// <summary>
        /// Root folder with forward slashes and a trailing slash once the constructor has run; an
        /// empty root stays empty, so paths then resolve against the working directory.
        /// </summary>
        private string _root;

        /// <summary>
        /// Creates a missing root folder and then normalizes it, so C:\data becomes C:/data/. An
        /// empty root is left empty and no folder is created.
        /// </summary>
        public LocalFileServices(string root)
        {
            this._root = root;
            if ((root.Length > 0) && !Directory.Exists(root))
            {
                Directory.CreateDirectory(root);
            }
            this._root = root;
            this._root = this._root.Replace('\\', '/');
            if ((this._root.Length > 0) && !this._root.EndsWith("/"))
            {
                this._root = this._root + "/";
            }
        }

        /// <summary>
        /// Prefixes Root unless the path already starts with it, so a second call on the same path
        /// leaves it unchanged; with Root 'C:/data/', 'a.txt' becomes 'C:/data/a.txt'.
        /// </summary>
        internal string CheckPath(string path)
        {
            if (!path.StartsWith(this.Root))
            {
                path = this.Root + path;
            }
            return path;
        }

        /// <summary>
        /// Creates the folder, including missing parents, then looks it up through GetDirectory
        /// with the caller's unprefixed path; the result is null when no listed entry has exactly
        /// that Path.
        /// </summary>
        public override FileInfo CreateDirectory(string path)
        {
            Directory.CreateDirectory(this.CheckPath(path));
            return this.GetDirectory(path);
        }

        /// <summary>
        /// Only builds a File object for the rooted path; nothing is written to disk here.
        /// </summary>
        public override DRAVEVIO.Robotics.Paint.IO.FileServices.File CreateFile(string path)
        {
            path = this.CheckPath(path);
            return new File(this, path);
        }

        /// <summary>
        /// Directory.Delete without the recursive flag throws for a non-empty folder, so true is
        /// returned only when the delete did not throw.
        /// </summary>
        public override bool DeleteDirectory(string path)
        {
            Directory.Delete(this.CheckPath(path));
            return true;
        }

        /// <summary>
        /// File.Delete does not throw when the file is already missing.
        /// </summary>
        public override void DeleteFile(string path)
        {
            path = this.CheckPath(path);
            System.IO.File.Delete(path);
        }

        public override bool DirectoryExists(string path)
        {
            return Directory.Exists(this.CheckPath(path));
        }

        public override bool FileExists(string path)
        {
            path = this.CheckPath(path);
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// Returns null for a path the inherited CheckValidPath rejects, for a path with no file
        /// name part such as 'dir/', and for a missing file. Otherwise it copies the whole file in
        /// 255-byte chunks into memory and rewinds the stream to position 0, so the caller reads
        /// from the start and the disk file is already closed.
        /// </summary>
        public override Stream Get(string path)
        {
            if (CheckValidPath(path))
            {
                if (Path.GetFileName(path).Length == 0)
                {
                    return null;
                }
                if (this.FileExists(path))
                {
                    MemoryStream destination = new MemoryStream();
                    FileStream fileStream = null;
                    try
                    {
                        int length;
                        // FileShare.ReadWrite lets the read go ahead while another process holds
                        // the file open for writing.
                        fileStream = System.IO.File.Open(this.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        byte[] buffer = new byte[0xff];
                        while ((length = fileStream.Read(buffer, 0, 0xff)) > 0)
                        {
                            destination.Write(buffer, 0, length);
                        }
                        destination.Seek(0L, SeekOrigin.Begin);
                    }
                    finally
                    {
                        if (fileStream != null)
                        {
                            fileStream.Close();
                        }
                    }
                    return destination;
                }
            }
            return null;
        }

        public override byte[] GetBytes(string path)
        {
            // Relies on Get returning a MemoryStream; ToArray copies the full buffer whatever the
            // stream position is.
            return ((MemoryStream) this.Get(path)).ToArray();
        }

        public override FileInfo GetDirectory(string path)
        {
            // Lists the parent folder and picks the directory entry whose Path equals the argument
            // exactly, returning null when none matches.
            IEnumerable<FileInfo> source = this.GetDir(Path.GetDirectoryName(path));
            return source.Where(x => x.IsDirectory && (x.Path == path)).FirstOrDefault();
        }

        public override ICollection<FileInfo> GetDir(string path)
        {
            // Directories come first, including the leading '..' entry, then all files, because an
            // empty pattern means no filter in GetFiles.
            ICollection<FileInfo> result = this.GetDirectories(path);
            result.AddRange(this.GetFiles(path, ""));
            return result;
        }

        public override ICollection<FileInfo> GetDirectories(string directory)
        {
            ICollection<FileInfo> result = new Collection<FileInfo>();
            directory = directory.Replace('\\', '/');
            // Listed before the trailing slash is appended. Unlike GetFiles there is no existence
            // check, so a missing folder makes Directory.GetDirectories throw.
            string[] directories = Directory.GetDirectories(this.Root + directory);
            if (!directory.EndsWith("/"))
            {
                directory = directory + '/';
            }
            // A '..' entry always leads the list, with zero length and DateTime.MinValue as its
            // time; for directory 'sub' under Root 'C:/data/' its Path is 'C:/data/sub/..'.
            result.Add(new FileInfo(this, this.Root + directory + "..", true, 0L, DateTime.MinValue));
            foreach (string subdirectory in directories)
            {
                DirectoryInfo info = new DirectoryInfo(subdirectory);
                // Sub-directory paths come back from Directory.GetDirectories already rooted and
                // are converted to forward slashes.
                result.Add(new FileInfo(this, subdirectory.Replace('\\', '/'), true, 0L, info.LastWriteTime));
            }
            return result;
        }

        public override DRAVEVIO.Robotics.Paint.IO.FileServices.File GetFile(string path)
        {
            // The path is rooted before FileExists, which roots it again; CheckPath leaves it
            // unchanged the second time. A missing file yields null.
            path = this.CheckPath(path);
            if (!this.FileExists(path))
            {
                return null;
            }
            return new File(this, path);
        }

        /// <summary>
        /// Joins a caller path to the root for Get and Put. Null or '/' maps to the root itself.
        /// One leading slash or backslash is stripped, since Path.Combine would otherwise return
        /// the rooted second part alone; '/a.txt' under 'C:/data/' gives 'C:/data/a.txt'.
        /// </summary>
        private string GetFullPath(string path)
        {
            if ((path != null) && (path != "/"))
            {
                if (path.StartsWith("/") || path.StartsWith(@"\"))
                {
                    path = path.Substring(1);
                }
                return Path.Combine(this._root, path);
            }
            return this._root;
        }

        public override ICollection<FileInfo> GetFiles(string directory, string searchPattern)
        {
            string[] files;
            string path = this.Root + directory;
            // Converted to the platform separator before touching disk; a missing folder gives an
            // empty collection rather than an exception.
            path = path.Replace('/', Path.DirectorySeparatorChar);
            ICollection<FileInfo> result = new Collection<FileInfo>();
            if (!Directory.Exists(path))
            {
                return result;
            }
            // A null or empty pattern lists every file.
            if ((searchPattern != null) && (searchPattern.Length > 0))
            {
                files = Directory.GetFiles(path, searchPattern);
            }
            else
            {
                files = Directory.GetFiles(path);
            }
            foreach (string file in files)
            {
                System.IO.FileInfo info = new System.IO.FileInfo(file);
                // File entries carry the real size and last write time, with paths turned back to
                // forward slashes.
                result.Add(new FileInfo(this, file.Replace('\\', '/'), false, info.Length, info.LastWriteTime));
            }
            return result;
        }

        /// <summary>
        /// Does nothing when CheckValidPath rejects the path. File.Create truncates an existing
        /// file, so a null stream leaves an empty file.
        /// </summary>
        public override void Put(string path, Stream stream)
        {
            if (!CheckValidPath(path))
            {
                return;
            }
            FileStream fileStream = null;
            try
            {
                fileStream = System.IO.File.Create(this.GetFullPath(path));
                if (stream != null)
                {
                    int count;
                    // Rewinds the source so the whole stream is written even if it was read
                    // before; a stream that cannot seek throws NotSupportedException here, after
                    // the target has already been truncated.
                    stream.Seek(0L, SeekOrigin.Begin);
                    byte[] buffer = new byte[0xff];
                    while ((count = stream.Read(buffer, 0, 0xff)) > 0)
                    {
                        fileStream.Write(buffer, 0, count);
                    }
                    fileStream.Flush();
                }
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Does nothing; local disk access here uses no credentials.
        /// </summary>
        public override void SetCredentials(string userName, string password)
        {
        }

        /// <summary>
        /// Stores the root as given, without the constructor's slash normalization or folder
        /// creation, and CheckPath and the listings use it from then on.
        /// </summary>
        public override void SetRoot(string root)
        {
            this._root = root;
        }

        public override string CommunicationType
        {
            get
            {
                return "Local - ";
            }
        }

        public override string Root
        {
            get
            {
                return this._root;
            }
        }
    }
}
