// Stand-in for the EnterpriseDT FTP client library (EnterpriseDT.Net.Ftp), which no registry
// serves: only the members IO.FileServices calls, handing the real work on to FluentFTP.
using System;
using System.Linq;
using System.Net;
using System.Text;
using FluentFTP;
using FluentFTP.Exceptions;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// How file data is transferred.
    /// </summary>
    public enum FTPTransferType
    {
        BINARY,
        ASCII
    }

    /// <summary>
    /// Raised when a command is sent or a reply is received.
    /// </summary>
    public class FTPMessageEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Raised while file data moves.
    /// </summary>
    public class BytesTransferredEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Raised when a file transfer has ended.
    /// </summary>
    public class TransferEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A command the server refused, with the server's reply code (e.g. 550 for a missing path).
    /// </summary>
    public class FTPException : Exception
    {
        public FTPException(string message, int replyCode)
            : base(message)
        {
            ReplyCode = replyCode;
        }

        public int ReplyCode { get; private set; }
    }

    /// <summary>
    /// One entry of a directory listing; Path is the entry's full absolute path.
    /// </summary>
    public class FTPFile
    {
        internal FTPFile(FtpListItem item)
        {
            Path = item.FullName;
            Dir = item.Type == FtpObjectType.Directory;
            Size = item.Size;
            LastModified = item.Modified;
        }

        public string Path { get; private set; }

        public bool Dir { get; private set; }

        public long Size { get; private set; }

        public DateTime LastModified { get; private set; }
    }

    /// <summary>
    /// FTP client on port 21 of RemoteHost. Commands, replies and transfers are raised as events.
    /// </summary>
    public class FTPClient
    {
        private readonly FtpClient _client = new FtpClient();

        public FTPClient()
        {
            _client.LegacyLogger = OnLog;
        }

        public event EventHandler<FTPMessageEventArgs> CommandSent;

        public event EventHandler<FTPMessageEventArgs> ReplyReceived;

        public event EventHandler<BytesTransferredEventArgs> BytesTransferred;

        public event EventHandler<TransferEventArgs> TransferCompleteEx;

        public string LicenseOwner { get; set; }

        public string LicenseKey { get; set; }

        public string RemoteHost
        {
            set { _client.Host = value; }
        }

        public Encoding ControlEncoding
        {
            set { _client.Encoding = value; }
        }

        public FTPTransferType TransferType
        {
            set
            {
                FtpDataType type = value == FTPTransferType.BINARY ? FtpDataType.Binary : FtpDataType.ASCII;
                _client.Config.DownloadDataType = type;
                _client.Config.UploadDataType = type;
            }
        }

        public bool Connected
        {
            get { return _client.IsConnected; }
        }

        public bool IsConnected
        {
            get { return _client.IsConnected; }
        }

        /// <summary>
        /// FluentFTP opens the connection and logs in as one step, which Login takes.
        /// </summary>
        public void Connect()
        {
        }

        /// <summary>
        /// Connects and logs in; a refused login leaves the client disconnected.
        /// </summary>
        public void Login(string user, string password)
        {
            _client.Credentials = new NetworkCredential(user, password);
            try
            {
                Run(() => { _client.Connect(); return true; });
            }
            catch
            {
                _client.Disconnect();
                throw;
            }
        }

        public void Quit()
        {
            _client.Disconnect();
        }

        public string Pwd()
        {
            return Run(() => _client.GetWorkingDirectory());
        }

        public void ChDir(string dir)
        {
            Run(() => { _client.SetWorkingDirectory(dir); return true; });
        }

        public FTPFile[] DirDetails(string dir)
        {
            return Run(() => _client.GetListing(dir).Select(item => new FTPFile(item)).ToArray());
        }

        public byte[] Get(string path)
        {
            byte[] bytes = null;
            bool done = Run(() => _client.DownloadBytes(out bytes, path, 0, OnProgress));
            return Transferred(done, path, bytes);
        }

        public void Put(byte[] bytes, string path)
        {
            FtpStatus status = Run(() => _client.UploadBytes(bytes, path, FtpRemoteExists.Overwrite, false, OnProgress));
            Transferred(status == FtpStatus.Success, path, bytes);
        }

        public void Delete(string path)
        {
            Run(() => { _client.DeleteFile(path); return true; });
        }

        public bool Exists(string path)
        {
            return Run(() => _client.FileExists(path));
        }

        public void MkDir(string dir)
        {
            Check(Run(() => _client.Execute("MKD " + dir)));
        }

        public void RmDir(string dir)
        {
            Check(Run(() => _client.Execute("RMD " + dir)));
        }

        public long Size(string path)
        {
            return Run(() => _client.GetFileSize(path));
        }

        public DateTime ModTime(string path)
        {
            return Run(() => _client.GetModifiedTime(path));
        }

        /// <summary>
        /// FluentFTP logs each command it sends and each reply it reads; they become the events.
        /// </summary>
        private void OnLog(FtpTraceLevel level, string message)
        {
            if (message.StartsWith("Command:") && CommandSent != null)
            {
                CommandSent(this, new FTPMessageEventArgs());
            }
            else if (message.StartsWith("Response:") && ReplyReceived != null)
            {
                ReplyReceived(this, new FTPMessageEventArgs());
            }
        }

        private void OnProgress(FtpProgress progress)
        {
            if (BytesTransferred != null)
            {
                BytesTransferred(this, new BytesTransferredEventArgs());
            }
        }

        private byte[] Transferred(bool done, string path, byte[] bytes)
        {
            if (TransferCompleteEx != null)
            {
                TransferCompleteEx(this, new TransferEventArgs());
            }
            if (!done)
            {
                throw Failure("Transfer of " + path + " failed", _client.LastReply.Code);
            }
            return bytes;
        }

        private static void Check(FtpReply reply)
        {
            if (!reply.Success)
            {
                throw Failure(reply.ErrorMessage, reply.Code);
            }
        }

        private static FTPException Failure(string message, string code)
        {
            int replyCode;
            int.TryParse(code, out replyCode);
            return new FTPException(message, replyCode);
        }

        /// <summary>
        /// Runs a FluentFTP call; a refused command, also when wrapped, becomes an FTPException.
        /// </summary>
        private static T Run<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception e)
            {
                for (Exception inner = e; inner != null; inner = inner.InnerException)
                {
                    FtpCommandException refused = inner as FtpCommandException;
                    if (refused != null)
                    {
                        throw Failure(refused.Message, refused.CompletionCode);
                    }
                }
                throw;
            }
        }
    }
}
