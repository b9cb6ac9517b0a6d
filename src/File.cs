/*
 * Defines the abstract shape of a file inside a FileServices. FileServicesBase supplies the
 * descriptive properties, and File adds change events, read and write streams and two static
 * helpers. ReadToEnd and WriteAllText build on GetReadStream and GetWriteStream, which each
 * backend supplies. When a stream cannot be obtained, they log an error instead of throwing. Each
 * File keeps the FileServices that created it, and FileInfo.From(File) uses it to work out the
 * relative path.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using DRAVEVIO.Robotics.Paint.Logging;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    public abstract class FileServicesBase
    {
        public abstract string Name { get; }

        public abstract string Path { get; }

        public abstract bool IsDirectory { get; }

        public abstract long Size { get; }

        public abstract DateTime LastModified { get; }
    }

    public abstract class File : FileServicesBase
    {
        public abstract event Handler<File> Changed;

        public virtual event Handler<File> ChangedLowPriority
        {
            // Synchronized locks on this instance, so concurrent subscribes and unsubscribes on
            // one file cannot lose a handler.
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
            // Nothing outside this class can remove this private no-op handler, so
            // _changedLowPriority is never null for the object's whole life.
            this._changedLowPriority += new Handler<File>(File_ChangedLowPriority);
        }

        private void File_ChangedLowPriority(File sender)
        {

        }

        public override bool IsDirectory
        {
            get { return false; }
        }

        public static string ReadToEnd(Stream stream)
        {
            // Takes ownership of the stream and disposes it on every path, including when reading
            // throws. A null stream gives an empty string after the error is logged.
            using (stream)
            {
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

        public static bool WriteAllText(File file, string text)
        {
            using (Stream stream = file.GetWriteStream())
            {
                if (stream == null)
                {
                    Log.Msg(Log.Severity.Error, typeof(File).ToString() + "::WriteAllText(...): stream is null - failed to obtain WriteStream on '" + file.Path + "'");
                    return false;
                }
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
}
