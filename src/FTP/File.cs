/*
 * Represents one file on an FTP-backed file service, holding its path, the service, a stream and a
 * size from construction. Reads download the whole file under a lock on the service, copy the
 * bytes into a new FtpStream and rewind it. Writes get a fresh FtpStream. Change subscriptions are
 * kept locally and also registered with the service's StatusEngine for this file. Equality and
 * hashing go by Path.
 */
using System;
using System.IO;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.FTP
{
    public class File : DRAVEVIO.Robotics.Paint.IO.FileServices.File
    {
        /// <summary>
        /// The shared service handles every remote call, and GetReadStream also uses it as the lock
        /// object.
        /// </summary>
        private FtpFileServices _fileServices;
        private Stream _stream;
        private string _path = null;
        /// <summary>
        /// Zero stands for unknown, and Size then asks the server instead.
        /// </summary>
        private long _size;

        private event Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> _changed;
        private event Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> _changedLowPriority;

        internal File(FtpFileServices fileServices, string path, Stream stream, long size)
            : base(fileServices)
        {
            this._fileServices = fileServices;
            this._path = path;
            this._stream = stream;
            this._size = size;
        }

        public override string Path
        {
            get { return this._path; }
        }

        public override string Name
        {
            get
            {
                // For example, "/jobs/a.txt" gives "a.txt", and a path without any slash is
                // returned whole.
                if (_path.LastIndexOf('/') != -1) return _path.Substring(_path.LastIndexOf('/') + 1);
                return _path;
            }
        }

        public override Stream GetReadStream()
        {
            FtpStream ftpStream = new FtpStream(_fileServices, this);

            // A path ending in a separator has an empty file name, so it is treated as no file and
            // null is returned before the server is contacted.
            if (System.IO.Path.GetFileName(this.Path).Length == 0)
            {
                return null;
            }

            // Also returns null when the server reports no file at the full FTP path.
            if (!_fileServices.FileExists(_fileServices.GetFTPFullPath(Path)))
            {
                return null;
            }

            /*
             * WORKAROUND.
             * Copy the stream locally and serve the internal copy 
             * instead of the outside reference.
             */

            byte[] buffer = null;
            // Locking the service instance serializes the download and the last-used update with
            // other code that locks the same object.
            lock (_fileServices)
            {
                buffer = _fileServices.GetBytes(_fileServices.GetFTPFullPath(Path));
                _fileServices.UpdateLastUsed();
            }

            // Writing leaves the position at the end, so seeking back to 0 lets the caller read
            // from the start.
            ftpStream.Write(buffer, 0, buffer.Length);
            ftpStream.Seek(0, SeekOrigin.Begin);
            return ftpStream;
        }

        public override Stream GetWriteStream()
        {
            return new FtpStream(_fileServices, this);
        }


        /// <summary>
        /// Checks the path to see that it's not trying to escape from the root.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        protected static bool CheckValidPath(string path)
        {
            // Null passes. Any "..", ":\" or invalid path character throws rather than returning
            // false, so a call that returns always gives true.
            if (path != null)
            {
                if (path.Contains("..") || path.Contains(@":\") || path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) != -1)
                {
                    throw new DirectoryNotFoundException(path + " is not a valid path in this fileService");
                }
            }
            return true;
        }

        public override DateTime LastModified
        {
            get { return _fileServices.GetFileTime(Path); }
        }

        public override long Size
        {
            get
            {
                // An empty file also has size zero, so it is re-queried on every read.
                if (_size != 0) return _size;
                return _fileServices.GetFileSize(Path);
            }
        }

        // Event handling
        public override event Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> Changed
        {
            add
            {
                // The handler is stored locally and registered with StatusEngine for this file,
                // and remove mirrors both steps.
                _changed += value;
                _fileServices.StatusEngine.SubscribeFileChanged(this, value);
            }
            remove
            {
                _changed -= value;
                _fileServices.StatusEngine.UnsubscribeFileChanged(this, value);
            }
        }

        public override event Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> ChangedLowPriority
        {
            add
            {
                _changedLowPriority += value;
                _fileServices.StatusEngine.SubscribeFileChangedLowPriority(this, value);
            }
            remove
            {
                _changedLowPriority -= value;
                _fileServices.StatusEngine.UnsubscribeFileChangedLowPriority(this, value);
            }
        }

        public override bool Equals(object obj)
        {
            // Two File objects with the same Path are equal, which matches GetHashCode using Path.
            if (obj is File)
                return ((obj as File).Path.Equals(Path));

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return this.Path.GetHashCode();
        }
    }
}
