using System;
using System.IO;
using System.Linq;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Manage files methods
    /// </summary>
    public static class FileTools
    {
        #region Public methods
        /// <summary>
        /// Move a file and can overwrite if desired
        /// </summary>
        /// <param name="from">Old file name</param>
        /// <param name="to">Output file name</param>
        /// <param name="force">
        ///     If true, force the move by deleting file in the output path.
        ///     else if false, throw an exception if the output file exists
        /// </param>
        public static void MoveFile(string from, string to, bool force = false)
        {
            // With force, an existing destination is made writable and deleted before the move, but
            // only when there is a source to take its place.
            if (File.Exists(to) && (!force || File.Exists(from)))
            {
                if (force)
                {
                    //Reset permission to file if read only
                    File.SetAttributes(to, FileAttributes.Normal);
                    File.Delete(to);
                }
                else
                    throw new IOException("Output file " + to + " already exist, and the movement is not forced !");
            }
            // A missing source is silently ignored, and the destination is kept.
            if(File.Exists(from))
                File.Move(from, to);
        }
        /// <summary>
        /// Delete file
        /// </summary>
        /// <param name="filename">File to delete</param>
        public static void RemoveFile(string filename)
        {
            if (File.Exists(filename))
                File.Delete(filename);
        }
        /// <summary>
        /// Rename file
        /// </summary>
        /// <param name="from">File to rename</param>
        /// <param name="to">New name</param>
        /// <param name="force">Overwrite existing destination file</param>
        public static void RenameFile(string from, string to, bool force = false)
        {
            MoveFile(from, to, force);
        }

        public static void TryCopy(string from, string to, bool force=false)
        {
            // Creates the source directory too, so a missing source folder ends up existing but
            // empty.
            FileTools.MakeDirectory(FileTools.GetDirectoryName(from));
            FileTools.MakeDirectory(FileTools.GetDirectoryName(to));
            if (File.Exists(from))
            {
                // Without force, an existing destination is left untouched rather than raising an
                // error.
                if (File.Exists(to) && !force)
                    return; //don't care if doesn't want to be forced.
                File.Copy(from, to, force);
            }
        }

        public static bool IsStatic(string path)
        {
            return !WildcardFiles.ContainWildcard(path);
        }

        /// <summary>
        /// Returns the length of the leading static directory part before the first segment holding
        /// a wildcard. The value includes the trailing separator. For "C:\data\*.txt" it returns 8,
        /// the length of "C:\data\". A path with no wildcard returns its full length.
        /// </summary>
        public static int GetLocalPathStart(this string directoryName)
        {
            var charPos = 0;
            if(IsStatic(directoryName))
                return directoryName.Length;
            bool firstWildcard = false;

            // Normalises '/' to '\' so the separator scan sees both forms.
            var newDir = directoryName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            do
            {
                var pos = newDir.IndexOf(Path.DirectorySeparatorChar) + 1;
                // The last segment has no trailing separator, so a wildcard only in the file name
                // stops the loop here.
                if (pos == 0)
                    break;
                if (WildcardFiles.ContainWildcard(newDir.Substring(0, pos)))
                    firstWildcard = true;
                else
                    charPos += pos;
                newDir = newDir.Substring(pos);
            } while (!firstWildcard);
            // The decrement and the +1 at return cancel out, except when the cap to the path
            // length applies.
            charPos--;
            if (charPos >= directoryName.Length)
                charPos = directoryName.Length;
            return charPos + 1;
        }

        /// <summary>
        /// Get the length of a file
        /// </summary>
        /// <param name="filename">File to scan</param>
        /// <returns>File size</returns>
        public static long GetLength(string filename)
        {
            return new FileInfo(filename).Length;
        }

        /// <summary>
        /// Make a directory exist by creating a folder
        /// </summary>
        /// <param name="dir">Directory to create path, including sub-directories</param>
        public static void MakeDirectory(string dir)
        {
            if(dir != "" && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Get the folder the file is stored in
        /// </summary>
        /// <param name="path">File to extract path from</param>
        /// <returns>Directory in which the file is stored</returns>
        public static string GetDirectoryName(string path)
        {
            // Keeps the trailing separator. "C:\a\b.txt" gives "C:\a\".
            return path.Substring(0, path.Length - System.IO.Path.GetFileName(path).Length);
        }

        public static bool CheckFile(string file)
        {
            return File.Exists(file);
        }

        /// <summary>
        /// Create a file and write content in if user desired, plus create path to the file if not existing
        /// </summary>
        /// <param name="filename">File to create</param>
        /// <param name="content">Content to write</param>
        public static void MakeFile(string filename, string content = null)
        {
            FileTools.MakeDirectory(FileTools.GetDirectoryName(filename));
            if (!CheckFile(filename))
                File.Create(filename).Close();
            if(content != null)
                File.WriteAllText(filename, content);
        }
        #endregion
    }
}
