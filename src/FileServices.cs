using System.Collections.Generic;
using System.IO;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    /// <summary>
    /// Handler for the change events of a file; sender is the file that changed.
    /// </summary>
    public delegate void Handler<T>(T sender);

    /// <summary>
    /// One API over a place that holds files: the controller over FTP, its IPS folder, or a local
    /// folder. Paths are relative to Root.
    /// </summary>
    public abstract class FileServices
    {
        public abstract string CommunicationType { get; }

        public abstract string Root { get; }

        public abstract void SetRoot(string root);

        public abstract void SetCredentials(string userName, string password);

        public abstract ICollection<FileInfo> GetDir(string path);

        public abstract ICollection<FileInfo> GetFiles(string path, string searchPattern);

        public abstract ICollection<FileInfo> GetDirectories(string path);

        public abstract FileInfo GetDirectory(string path);

        public abstract File GetFile(string path);

        public abstract File CreateFile(string path);

        public abstract FileInfo CreateDirectory(string path);

        public abstract void DeleteFile(string path);

        public abstract bool DeleteDirectory(string path);

        public abstract bool FileExists(string path);

        public abstract bool DirectoryExists(string path);

        public abstract Stream Get(string path);

        public abstract byte[] GetBytes(string path);

        public abstract void Put(string path, Stream stream);

        /// <summary>
        /// Refuses a path that leads out of the root ("..", a drive such as "C:\") or holds invalid
        /// characters; null passes as valid.
        /// </summary>
        protected static bool CheckValidPath(string path)
        {
            if (path != null)
            {
                if (path.Contains("..") || path.Contains(@":\") || path.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                {
                    throw new DirectoryNotFoundException(path + " is not a valid path in this fileService");
                }
            }
            return true;
        }
    }
}
