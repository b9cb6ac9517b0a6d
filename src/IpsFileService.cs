using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using DRAVEVIO.Robotics.Paint.IO.FileServices.FTP;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    /// <summary>
    /// IpsFileService is used for an Softcontroller environment and reads
    /// files and directories from node1 in IPS folder.
    /// </summary>
    public class IpsFileService:FileServices
    {
        #region Fields

        private FileServices _fileServices = null;
        /// <summary>
        /// Relative root with no leading slash. Paths from GetIpsFullPath are therefore relative
        /// and pass through the wrapped service's root handling.
        /// </summary>
        private string _ipsPath = "ipsdata/node1/";

        #endregion

        /// <summary>
        /// Creates an instance of <see cref="IpsFileService"/>. This instance works with IPS folder path only.
        /// </summary>
        /// <param name="fileServices">Should be the instance of <see cref="FtpFileServices"/>.</param>
        public IpsFileService(FileServices fileServices)
        {
            _fileServices = fileServices;
        }

        /// <summary>
        /// Returns IPS full path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string GetIpsFullPath(string path)
        {
            // Contains, not StartsWith: a path with "ipsdata/node1/" anywhere in it is passed on
            // unchanged.
            if (path.Contains(_ipsPath))
            {
                return path;
            }

            // Leading slashes are stripped so "/a/b" becomes "ipsdata/node1/a/b". Path.Combine can
            // join with a backslash, which FTP path handling treats as a separator.
            return Path.Combine(_ipsPath, path.TrimStart(new char[] { '/' }));
        }

        /// <summary>
        /// CommunicationType
        /// </summary>
        public override string CommunicationType
        {
            get
            {
                return "IPS - " + _fileServices.CommunicationType;
            }
        }

        /// <summary>
        /// GetDir
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override ICollection<FileInfo> GetDir(string path)
        {
            return _fileServices.GetDir(GetIpsFullPath(path));
        }

        /// <summary>
        /// DeleteFile
        /// </summary>
        /// <param name="path"></param>
        public override void DeleteFile(string path)
        {
            _fileServices.DeleteFile(GetIpsFullPath(path));
        }

        /// <summary>
        /// FileExists
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool FileExists(string path)
        {
            return _fileServices.FileExists(GetIpsFullPath(path));
        }

        /// <summary>
        /// CreateDirectory
        /// </summary>
        /// <param name="path"></param>
        public override FileInfo CreateDirectory(string path)
        {
            return _fileServices.CreateDirectory(GetIpsFullPath(path));
        }

        /// <summary>
        /// DirectoryExists
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool DirectoryExists(string path)
        {
            return _fileServices.DirectoryExists(GetIpsFullPath(path));
        }

        /// <summary>
        /// GetFile
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override File GetFile(string path)
        {
            return _fileServices.GetFile(GetIpsFullPath(path));
        }

        /// <summary>
        /// Put
        /// </summary>
        /// <param name="path"></param>
        /// <param name="stream"></param>
        public override void Put(string path, Stream stream)
        {
            _fileServices.Put(GetIpsFullPath(path), stream);
        }

        /// <summary>
        /// Overrides base class. Returns current root path for IPS.
        /// </summary>
        public override string Root
        {
            get
            {
                return _ipsPath;
            }
        }

        /// <summary>
        /// Overrides base class. Sets IPS root path.
        /// </summary>
        /// <param name="root"></param>
        public override void SetRoot(string root)
        {
            _ipsPath = root;
        }

        /// <summary>
        /// Returns relative IPS path.
        /// </summary>
        /// <param name="fileInfos"></param>
        /// <returns></returns>
        private ICollection<FileInfo> ChangeToIpsRelativePaths(ICollection<FileInfo> fileInfos)
        {
            foreach (var f in fileInfos)
            {
                f.ChangePath(GetIpsRelativePath(f.Path));
            }

            return fileInfos;
        }

        /// <summary>
        /// Returns relative IPS path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string GetIpsRelativePath(string path)
        {
            // Replace removes every occurrence of the prefix, not only the leading one.
            if (path.StartsWith(_ipsPath))
            {
                path = path.Replace(_ipsPath, "");
            }

            return path;
        }

        /// <summary>
        /// GetFiles
        /// </summary>
        /// <param name="path"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public override ICollection<FileInfo> GetFiles(string path, string searchPattern)
        {
            // Paths are made relative to the IPS folder only in GetFiles, GetDirectories and
            // GetDirectory. GetDir returns full paths.
            return ChangeToIpsRelativePaths(_fileServices.GetFiles(GetIpsFullPath(path), searchPattern));
        }

        /// <summary>
        /// GetDirectories
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override ICollection<FileInfo> GetDirectories(string path)
        {
            return ChangeToIpsRelativePaths(_fileServices.GetDirectories(GetIpsFullPath(path)));
        }

        /// <summary>
        /// CreateFile
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override File CreateFile(string path)
        {
            return _fileServices.CreateFile(GetIpsFullPath(path));
        }

        /// <summary>
        /// GetDirectory
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override Robotics.Paint.IO.FileServices.FileInfo GetDirectory(string path)
        {
            var fsi = _fileServices.GetDirectory(GetIpsFullPath(path));
            // GetDirectory may return null, and this line then throws.
            fsi.ChangePath(GetIpsRelativePath(fsi.Path));

            return fsi;
        }

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override Stream Get(string path)
        {
            return _fileServices.Get(GetIpsFullPath(path));
        }

        /// <summary>
        /// GetBytes
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override byte[] GetBytes(string path)
        {
            return _fileServices.GetBytes(GetIpsFullPath(path));
        }

        /// <summary>
        /// DeleteDirectory
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool DeleteDirectory(string path)
        {
            return _fileServices.DeleteDirectory(GetIpsFullPath(path));
        }

        /// <summary>
        /// SetCredentials
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public override void SetCredentials(string userName, string password)
        {
            _fileServices.SetCredentials(userName, password);
        }

        internal void SetFileServices(FtpFileServices ftpFileServices)
        {
            _fileServices = ftpFileServices;
        }
    }
}
