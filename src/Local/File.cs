/*
 * Presents a path on the local disk as the shared File type. The name is cut from the path once,
 * in the constructor. Streams, size and modification time are all read from the disk each time
 * they are requested, so they follow changes made outside this object.
 */
using System;
using System.Linq;
using System.IO;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.Local
{
    /// <summary>
    /// Local (Pc) File class
    /// </summary>
    public class File : DRAVEVIO.Robotics.Paint.IO.FileServices.File
    {
        private LocalFileServices _fileServices = null;
        private string _name = string.Empty;
        private string _path = string.Empty;

        /// <summary>
        /// The name is the text after the last '/', so "a/b/c.txt" gives "c.txt". Backslashes are
        /// not split, so "a\c.txt" stays whole.
        /// </summary>
        internal File(LocalFileServices fileServices, string path):base(fileServices)
        {
            _fileServices = fileServices;
            _path = path;

            if (_path.LastIndexOf('/') != -1)
            {
                _name = _path.Substring(_path.LastIndexOf('/') + 1);
            }
            else
            {
                _name = path;
            }
        }

        public override string Name
        {
            get
            {
                return _name;
            }
        }

        public override string Path
        {
            get
            {
                return _path;
            }
        }

        public override Stream GetReadStream()
        {
            return new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// An existing file is truncated to zero length before writing. Otherwise Append creates
        /// the file.
        /// </summary>
        public override Stream GetWriteStream()
        {
            if (System.IO.File.Exists(Path))
            {
                return new FileStream(Path, FileMode.Truncate, FileAccess.Write);
            }
            else
            {
                return new FileStream(Path, FileMode.Append, FileAccess.Write);
            }
        }

        public override DateTime LastModified
        {
            get
            {
                return System.IO.File.GetLastWriteTime(Path);
            }
        }

        /// <summary>
        /// Reads the length from disk on every call; System.IO.FileInfo.Length throws
        /// FileNotFoundException if the file is absent.
        /// </summary>
        public override long Size
        {
            get
            {
                return new System.IO.FileInfo(Path).Length;
            }
        }

        public override event Handler<DRAVEVIO.Robotics.Paint.IO.FileServices.File> Changed;

        /// <summary>
        /// Two local File objects are equal when their Path strings match exactly, compared
        /// ordinally and case-sensitively.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is File)
            {
                return (obj as File).Path.Equals(Path);
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
