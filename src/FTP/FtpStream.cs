using System.IO;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.FTP
{
    ///<summary>
    /// Class that represents a FTP Stream, over and above a memory stream
    ///</summary>
    public class FtpStream : MemoryStream
    {
        private File _file = null;
        private FtpFileServices _fileServices = null;
        /// <summary>
        /// Starts true, so closing an untouched stream still uploads it, as an empty file if
        /// nothing was written.
        /// </summary>
        private bool _needFlush=true;
        internal FtpStream(FtpFileServices ftpFileServices, File file)
        {
            _file = file;
            _fileServices = ftpFileServices;
        }

        /// <summary>
        /// Flushes the underlying stream (<see cref="System.IO.MemoryStream"/>). 
        /// All data is written to the Ftp file. Cause: the stream contents is not used
        /// Use this method after a write to save the file
        /// </summary>
        public override void Flush()
        {
            // Uploading on Flush and again on Close is avoided by _needFlush, which is cleared
            // after each upload and set again by writes.
            SaveToFile();
            base.Flush();
        }

        /// <summary>
        /// Flushes the underlying stream (<see cref="System.IO.MemoryStream"/>) and
        /// closes the (<see cref="System.IO.MemoryStream"/>).
        /// All data is written to the Ftp file. Cause: the stream contents is not used
        /// </summary>
        public override void Close()
        {
            SaveToFile();
            base.Close();
        }

        ///<summary>
        /// Releases the unmanaged resources used by the <see cref="System.IO.MemoryStream"/>
        /// and optionally releases the managed resources.
        ///</summary>
        ///<param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void SaveToFile()
        {
            if (_needFlush)
            {
                // Put rewinds this stream to position 0 and uploads all of it.
                _fileServices.Put(_file.Path, this);
                _needFlush = false;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _needFlush = true;
            base.Write(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            _needFlush = true;
            base.WriteByte(value);
        }
    }
}
