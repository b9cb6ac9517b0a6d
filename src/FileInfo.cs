/*
 * Holds one directory entry of a FileServices. The constructor turns an absolute path into Path,
 * relative to the service's Root, and Name, the part after the last '/'. Instances are built from
 * a raw FTP listing entry or from a File. They sort with directories ahead of files and compare
 * equal by FullPath.
 */
using DRAVEVIO.Robotics.Paint.Compare;
using System;
using System.ComponentModel;
using EnterpriseDT.Net.Ftp;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices
{
    public class FileInfo : IComparable
    {
        internal FileInfo(FileServices fileServices, string fullPath, bool isDirectory, long size, DateTime lastModified)
        {
            // Example: Root "/ipsdata/node1" and fullPath "/ipsdata/node1/sub/a.txt" give Path
            // "sub/a.txt" and Name "a.txt". Root.Length characters are cut from the start of
            // fullPath. A fullPath that does not contain Root is kept whole as Path.
            if (fullPath.IndexOf(fileServices.Root) != -1)
            {
                this.Path = fullPath.Substring(fileServices.Root.Length);
                if (this.Path.StartsWith("/")) this.Path = this.Path.Substring(1);
            }
            else
            {
                this.Path = fullPath;
            }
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
            // FTPFile.Path is the absolute server path, and the constructor derives the relative
            // Path from it.
            return new FileInfo(fileServices, file.Path, file.Dir, file.Size, file.LastModified);
        }

        public static FileInfo From(File file)
        {
            return new FileInfo(file.FileServices, file.Path, file.IsDirectory, file.Size, file.LastModified);
        }

        int IComparable.CompareTo(object obj)
        {
            if (!(obj is FileInfo))
                return -1;
            FileInfo other = obj as FileInfo;
            // Directories sort before files. Within each group, names are lowercased and then
            // compared ordinally, so "B.mod" sorts after "a.mod". This entry sorts before any
            // object that is not a FileInfo.
            if (this.IsDirectory && !other.IsDirectory)
                return -1;
            if (!this.IsDirectory && other.IsDirectory)
                return 1;
            return Comparer.Compare(this.Name.ToLower(), other.Name.ToLower());
        }

        public override bool Equals(object obj)
        {
            if (!(obj is FileInfo))
                return base.Equals(obj);
            FileInfo other = obj as FileInfo;
            // Equality compares FullPath case-sensitively; Path and Name play no part.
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

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ChangePath(string path)
        {
            // Only Path changes. Name, FullPath, and therefore equality and hashing, stay as they
            // were.
            this.Path = path;
        }
    }
}
