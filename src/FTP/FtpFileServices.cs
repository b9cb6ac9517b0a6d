using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.IO;
using EnterpriseDT.Net.Ftp;
using DRAVEVIO.Robotics.Paint.Logging;
using System.Text.RegularExpressions;
using System.Threading;


namespace DRAVEVIO.Robotics.Paint.IO.FileServices.FTP
{
    /// <summary>
    /// Ftp Client Connection Class
    /// </summary>
    public class FtpFileServices : FileServices
    {
        #region Fields

        /// <summary>
        /// Time interval between KeepAlive checks
        /// </summary>
        private const int IDLECHECK_INTERVALL = 1000;

        /// <summary>
        /// Check the connection and disconnect if the connection have been idle for this interval
        /// </summary>
        private const int IDLEDISCONNECT_TIMEOUT = 5000;

        /// <summary>
        /// One-shot timer created on first client use; each tick re-arms it, so ticks never
        /// overlap.
        /// </summary>
        private Timer _timer;
        private System.DateTime _lastUsed = System.DateTime.Now;

        private Object _lckConn = new object();
        private Object _lckLastUsed = new object();

        /// <summary>
        /// Lazy with thread-safe creation, so concurrent first callers share one FTPClient; the
        /// handlers and settings are attached in FtpClient when the value is first created.
        /// </summary>
        private Lazy<FTPClient> _ftpClient;

        private string _user;
        private string _password;

        private StatusEngine _statusEngine;

        private string _root;
        private string _address;

        #endregion

        #region Delegates

        /// <summary>
        /// Event handler for ftp message events.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="fromServer"></param>
        public delegate void MessageHandler(string message, bool fromServer);

        #endregion

        #region Constructor

        internal FtpFileServices(string root, string address, string userName, string password)
        {
            _root = root;
            _address = address;
            _user = userName;
            _password = password;

            try
            {
                _ftpClient = new Lazy<FTPClient>(() => new FTPClient(), true);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The FTP Client that should be used
        /// </summary>
        private FTPClient FtpClient
        {
            get
            {
                // Setup runs only on the first access; the lock keeps a second thread from
                // running it again.
                lock (_ftpClient)
                {
                    if (!_ftpClient.IsValueCreated)
                    {
                        FTPClient client = _ftpClient.Value;
                        client.CommandSent += _ftpClient_CommandSent;
                        client.BytesTransferred += _ftpClient_BytesTransferred;
                        client.ReplyReceived += _ftpClient_ReplyReceived;
                        client.TransferCompleteEx += _ftpClient_TransferCompleteEx;
                        client.LicenseOwner = "YOUR_LICENSE_OWNER";
                        client.LicenseKey = "YOUR_LICENSE_KEY";
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                        client.ControlEncoding = System.Text.Encoding.GetEncoding(1252);
                        client.RemoteHost = _address;
                        // Normalises the root given to the constructor; an empty root stays empty
                        // until Connect replaces it with the server's working directory.
                        SetFTPRoot(_root);
                        _statusEngine = new StatusEngine(this);

                        // An infinite period makes this a single shot; IdleCheckTimer re-arms
                        // it after each check.
                        _timer = new Timer(IdleCheckTimer, null, IDLECHECK_INTERVALL, Timeout.Infinite);
                    }
                }
                return _ftpClient.Value;
            }
        }

        private void _ftpClient_TransferCompleteEx(object sender, TransferEventArgs e)
        {
        }

        /// <summary>
        /// Commands, replies and transferred bytes all count as activity, which keeps the idle
        /// timer from quitting during a long transfer.
        /// </summary>
        private void _ftpClient_ReplyReceived(object sender, FTPMessageEventArgs e)
        {
            UpdateLastUsed();
        }

        private void _ftpClient_BytesTransferred(object sender, BytesTransferredEventArgs e)
        {
            UpdateLastUsed();
        }

        private void _ftpClient_CommandSent(object sender, FTPMessageEventArgs e)
        {
            UpdateLastUsed();
        }

        #endregion

        #region Properties & Methods

        /// <summary>
        /// CommunicationType
        /// </summary>
        public override string CommunicationType
        {
            get { return "FTP - "; }
        }

        /// <summary>
        /// Sets the current root/working directory
        /// </summary>
        /// <param name="root">the directory to set as root - from where further operations are executed</param>
        public override void SetRoot(string root)
        {
            SetFTPRoot(root);
        }

        /// <summary>
        /// Sets the current root/working directory
        /// </summary>
        /// <param name="root">the directory to set as root - from where further operations are executed</param>
        private void SetFTPRoot(string root)
        {
            // The only situation where the root should be set to null is on the initial setup
            if (root == "")
            {
                _root = root;
                return;
            }
            if (root == null)
            {
                throw new DirectoryNotFoundException("The root cannot be set to null");
            }

            // splitting up the separate folders in the path
            string[] pathSplit = root.Split(new char[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar });

            // remove all empty strings (caused by double separators etc.)
            pathSplit = RemoveEmptyString(pathSplit);

            // re-creating the path with the proper delimitor
            _root = "/"; // the first delimitor
            bool found = false;
            foreach (string directory in pathSplit)
            {
                _root += directory + "/";
                found = true;
            }
            // remove the last separator:
            if (found)
            {
                _root = _root.Substring(0, _root.Length - 1);
            }
        }

        /// <summary>
        /// Return the current root/working directory
        /// </summary>
        public override string Root
        {
            get { return _root; }
        }

        internal StatusEngine StatusEngine
        {
            get
            {
                return _statusEngine;
            }
        }
       
        /// <summary>
        /// Check if the connection have been idle has been idle for too long.
        /// </summary>
        /// <param name="state"></param>
        private void IdleCheckTimer(object state)
        {
            // Holds the timer for the whole check so the re-arm below cannot run at the same time
            // as another check.
            lock (_timer)
            {
                // Disconnect if the client has been idle for too long; the lock is the one every
                // operation holds, so Quit cannot close the link during an operation.
                lock (_ftpClient)
                {
                    try
                    {
                        if (FtpClient.IsConnected)
                        {
                            // Quits once no command, reply or transfer has happened for 5000 ms,
                            // checked every 1000 ms, so the link drops about 5 to 6 s after last
                            // use.
                            if (DateTime.Now.Subtract(_lastUsed).TotalMilliseconds >= IDLEDISCONNECT_TIMEOUT)
                            {
                                FtpClient.Quit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
                // Re-armed even after an exception, so idle checks keep running for the life of
                // the object.
                _timer.Change(IDLECHECK_INTERVALL, Timeout.Infinite);
            }
        }

        internal void UpdateLastUsed()
        {
            lock (_lckLastUsed)
            {
                _lastUsed = DateTime.Now;
            }
        }

        /// <summary>
        /// Connect to a FTP server using the current Username and Password
        /// </summary>
        /// <returns></returns>
        internal bool Connect()
        {
            // Connect locks the Lazy wrapper, the same object every FTP operation and the idle
            // timer lock, so a login cannot overlap a transfer.
            lock (_ftpClient)
            {
                // Counts as use, so the idle timer cannot quit before the caller's command.
                UpdateLastUsed();
                try
                {
                    if (!Connected)
                    {
                        // A null root means no root was set, and no connection is attempted. In
                        // that case Connected returns false.
                        if (_root != null)
                        {
                            lock (_lckConn)
                            {
                                FtpClient.Connect();
                            }

                            FtpClient.Login(_user, _password);
                            FtpClient.TransferType = FTPTransferType.BINARY;

                            // If there is no root assigned, assign current directory as root
                            if (_root == "")
                            {
                                SetFTPRoot(FtpClient.Pwd());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw ex;
                }
            }
            return Connected;
        }

        /// <summary>
        /// Check if client is connected to the set FTP server
        /// </summary>
        public bool Connected
        {
            get
            {
                try
                {
                    return FtpClient.Connected;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// CreateFile
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override Robotics.Paint.IO.FileServices.File CreateFile(string path)
        {
            // The new file has no content, so this uploads it as a zero-length file.
            File file = new File(this, path, null, 0);

            Put(path, file.GetReadStream());

            return file;

        }

        /// <summary>
        /// GetDir
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override ICollection<FileInfo> GetDir(string path)
        {
            try
            {
                if (CheckValidPath(path))
                {
                    Connect();

                    FTPFile[] ftpFileDetails = null;

                    lock (_ftpClient)
                    {
                        // Changes the server working directory as a side effect. Lock and listing
                        // stay together so another call cannot move the directory between the two.
                        FtpClient.ChDir(GetFTPFullPath(path));
                        ftpFileDetails = FtpClient.DirDetails("");
                    }

                    return ConvertToFileSystemInfo(ftpFileDetails);
                }
                else
                {
                    Log.Msg(Log.Severity.Warning, GetType().ToString() + string.Format(" Invalid path. '{0}'", path));
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Takes the returned direcotry-list from get and converts them into an ICollection of file-objects
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        private ICollection<FileInfo> ConvertToFileSystemInfo(FTPFile[] files)
        {
            ICollection<FileInfo> result = new Collection<FileInfo>();

            foreach (FTPFile file in files)
            {
                string newFilePath = file.Path;

                // The path should end with "." since it is the current path
                if (!newFilePath.EndsWith("."))
                {
                    result.Add(FileInfo.From(this, file));
                }
            }
            return result;
        }

        /// <summary>
        /// Checks if the path is valid. If not an exception will be thrown
        /// </summary>
        /// <param name="path">the path to check</param>
        /// <returns></returns>
        protected static bool CheckValidPath(string path)
        {
            // Check if the path contains something that leads you out of the current working directory
            if (path != null)
            {
                if (path.Contains("..") || path.Contains(":\\") || path.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                {
                    throw new DirectoryNotFoundException(path + " is not a valid path.");
                }
            }

            return true;
        }

        internal string GetFTPFullPath(string path)
        {
            // A leading "/" is taken as already absolute and returned without normalising
            // separators.
            if (path.StartsWith("/")) // Path is already absolute
            {
                return path;
            }
            else if (path.StartsWith(_root))
            {
                return CleanUpDirectorySeparator(path);
            }
            else
            {
                // root ends on "/" which would cause a double "//" in the path if not corrected
                string root = _root.EndsWith("/") ? _root.Remove(_root.Length - 1, 1) : _root;

                return root + CleanUpDirectorySeparator(path);
            }
        }

        private static string CleanUpDirectorySeparator(string path)
        {
            // The path is relative to root, convert it to a full FTP path
            string ret = "/"; // Start with "/" so we can just append info

            string[] pathSplit = path.Split(new char[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar });
            pathSplit = RemoveEmptyString(pathSplit);

            bool found = false;

            foreach (string directory in pathSplit)
            {
                ret += directory + "/";
                found = true;
            }

            // Remove last "/"
            if (found)
            {
                ret = ret.Substring(0, ret.Length - 1);
            }

            return ret;
        }

        private static string[] RemoveEmptyString(string[] pathSplit)
        {
            List<string> result = new List<string>();

            foreach (string split in pathSplit)
            {
                if (split.Length > 0)
                {
                    result.Add(split);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// GetFiles
        /// </summary>
        /// <param name="path"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        public override ICollection<FileInfo> GetFiles(string path, string searchPattern)
        {

            // GetDir returns null for a null path, so this line throws for a null path.
            ICollection<FileInfo> dir = GetDir(path).Where(x => !x.IsDirectory).ToList();

            // Null, empty and "*.*" all return every file without pattern matching.
            if (string.IsNullOrEmpty(searchPattern) || searchPattern == "*.*")
            {
                return dir;
            }

            Collection<FileInfo> searchList = new Collection<FileInfo>();
            foreach (FileInfo f in dir)
            {
                if (PatternMatcher.StrictMatchPattern(searchPattern, f.Name))
                {
                    searchList.Add(f);
                }
            }
            return searchList;

        }

        /// <summary>
        /// GetDirectories
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override ICollection<FileInfo> GetDirectories(string path)
        {
            return GetDir(path).Where(x => x.IsDirectory).ToList();
        }

        /// <summary>
        /// GetFile
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override Robotics.Paint.IO.FileServices.File GetFile(string path)
        {
            MemoryStream ms = new MemoryStream();
            byte[] bytes = null;

            try
            {
                if (CheckValidPath(path))
                {
                    Connect();

                    // A path ending in a separator names no file, so null is returned.
                    if (Path.GetFileName(path).Length == 0)
                    {
                        return null;
                    }

                    // The downloading of the file will fail if the files doesn't exist
                    if (!FileExists(path))
                        return null;

                    lock (_ftpClient)
                    {
                        bytes = FtpClient.Get(GetFTPFullPath(path));
                    }

                    ms.Write(bytes, 0, bytes.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                }
            }
            catch(Exception ex)
            { 
                Log.Exception(ex); 
                throw ex; 
            }
            // If the path check is ever false, bytes stays null and this line throws.
            return new File(this, path, ms, bytes.Length);
        }

        /// <summary>
        /// GetDirectory
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override FileInfo GetDirectory(string path)
        {
            ICollection<FileInfo> repdir = GetDir(Path.GetDirectoryName(path));

            // Exact string match on Path, in the listing of the parent directory.
            return repdir.Where(x => x.IsDirectory && x.Path == path).FirstOrDefault();
        }

        /// <summary>
        /// DeleteFile
        /// </summary>
        /// <param name="path"></param>
        public override void DeleteFile(string path)
        {
            if (CheckValidPath(path))
            {
                try
                {
                    Connect();

                    lock (_ftpClient)
                    {
                        FtpClient.Delete(GetFTPFullPath(path));
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// FileExists
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool FileExists(string path)
        {
            if (CheckValidPath(path))
            {
                try
                {
                    Connect();

                    bool result;

                    lock (_ftpClient)
                    {
                        result = FtpClient.Exists(GetFTPFullPath(path));
                    }

                    return result;
                }
                catch (FTPException ftpException)
                {
                    // check if we just failed because the root is wrong, if so don't throw an exception, just return false
                    if (Regex.IsMatch(ftpException.Message, @"Unable to determine if file \'.*?\' exists."))
                    {
                        return false;
                    }
                    Log.Exception(ftpException);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw;
                }
            }
            return false;
        }

        /// <summary>
        /// CreateDirectory
        /// </summary>
        /// <param name="path"></param>
        public override FileInfo CreateDirectory(string path)
        {
            if (CheckValidPath(path))
            {
                try
                {
                    Connect();

                    lock (_ftpClient)
                    {
                        FtpClient.MkDir(GetFTPFullPath(path));
                    }

                    return GetDirectory(path);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw ex;
                }
            }

            return null;
        }

        /// <summary>
        /// DeleteDirectory
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool DeleteDirectory(string path)
        {
            if (CheckValidPath(path) && DirectoryExists(path))
            {

                ICollection<FileInfo> rd = new Collection<FileInfo>();
                try
                {
                    // A failed listing leaves rd empty, and the code then tries RmDir directly.
                    rd = GetDir(path);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                if (rd.Count == 0)
                {
                    // Empty directory
                    try
                    {
                        lock (_ftpClient)
                        {
                            FtpClient.RmDir(GetFTPFullPath(path));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                        throw ex;
                    }
                }
                else // Not empty
                {
                    // Deletes depth-first: children first through their listed paths, then the
                    // directory itself.
                    foreach (FileInfo fsi in rd)
                    {
                        if (fsi.IsDirectory)
                            DeleteDirectory(fsi.Path);
                        else
                            DeleteFile(fsi.Path);
                    }
                    // After all the stuff on the directory is deleted:
                    lock (_ftpClient)
                    {
                        try
                        {
                            FtpClient.RmDir(GetFTPFullPath(path));
                        }
                        catch (Exception ex)
                        {
                            Log.Exception(ex);
                            throw ex;
                        }
                    }
                }
            }
            // The result is checked on the server again, so true also covers a directory that
            // never existed.
            return !DirectoryExists(path);
        }

        /// <summary>
        /// Check if the input path exists, and is a directory. If it doesn't exist false is
        /// returned
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool DirectoryExists(string path)
        {
            if (CheckValidPath(path))
            {
                try
                {
                    Connect();

                    lock (_ftpClient)
                    {
                        // Existence is tested by changing into the directory, which also moves the
                        // server working directory.
                        FtpClient.ChDir(GetFTPFullPath(path));
                    }

                    return true;
                }
                catch (FTPException e)
                {
                    // FTP reply 550 means "not available", read here as absent. Any other reply
                    // code throws.
                    if (e.ReplyCode == 550) // Not found
                    {
                        return false;
                    }
                    else
                    {
                        Log.Exception(e);
                        throw e;
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    throw e;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns byte size of the file at the input path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal long GetFileSize(string path)
        {
            long size = 0;

            try
            {
                if (CheckValidPath(path))
                {
                    Connect();

                    lock (_ftpClient)
                    {
                        size = FtpClient.Size(GetFTPFullPath(path));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                throw e;
            }

            return size;
        }

        /// <summary>
        /// Get the file modification time
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public DateTime GetFileTime(string path)
        {
            try
            {
                // Defaults to now, and only a null path returns that default.
                DateTime fileTime = DateTime.Now;
                if (CheckValidPath(path))
                {
                    Connect();

                    lock (_ftpClient)
                    {
                        fileTime = FtpClient.ModTime(GetFTPFullPath(path));
                    }
                }

                return fileTime;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                throw e;
            }
        }

        /// <summary>
        /// Get stream of byte array
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override Stream Get(string path)
        {
            try
            {
                // An empty stream, not null, is returned for a null path.
                MemoryStream ms = new MemoryStream();
                if (CheckValidPath(path))
                {
                    Connect();

                    if (Path.GetFileName(path).Length == 0)
                    {
                        return null;
                    }

                    byte[] bytes = null;
                    lock (_ftpClient)
                    {

                        try
                        {
                            bytes = FtpClient.Get(GetFTPFullPath(path));
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                            throw e;
                        }
                    }


                    ms.Write(bytes, 0, bytes.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                }

                return ms;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                throw e;
            }
        }

        /// <summary>
        /// Put data from a stream to a file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="stream"></param>
        public override void Put(string path, Stream stream)
        {
            try
            {
                if (CheckValidPath(path))
                {
                    Connect();
                    if (stream == null)
                    {
                        lock (_ftpClient)
                        {
                            // A null stream uploads an empty file.
                            FtpClient.Put(new byte[0], GetFTPFullPath(path));
                        }
                    }
                    else
                    {
                        // Rewinds and uploads the whole stream whatever its position. A single
                        // Read can return fewer bytes than Length, and the shortfall is not
                        // checked.
                        stream.Seek(0, SeekOrigin.Begin);
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);


                        lock (_ftpClient)
                        {
                            FtpClient.Put(bytes, GetFTPFullPath(path));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                throw e;
            }
        }

        /// <summary>
        /// Get a byte array with a files content
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override byte[] GetBytes(string path)
        {
            if (CheckValidPath(path))
            {
                try
                {
                    Connect();
                    lock (_ftpClient)
                    {
                        return FtpClient.Get(GetFTPFullPath(path));
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    throw e;
                }
            }

            // Reached only for a null path, because CheckValidPath otherwise returns true or
            // throws.
            throw new Exception(GetType().ToString() + ". Not a valid path!");
        }

        ///<summary>
        /// Set the credentials for the user
        ///</summary>
        ///<param name="userName">Username to set</param>
        ///<param name="password">Password to set</param>
        public override void SetCredentials(string userName, string password)
        {
            // Takes effect at the next login, since Connect logs in only when not connected.
            _user = userName;
            _password = password;
        }

        #endregion

    }
}
