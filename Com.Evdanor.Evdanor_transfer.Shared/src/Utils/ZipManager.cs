using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Com.Evdanor.Evdanor_transfer.Utils
{
    /// <summary>
    /// Compress and uncompress zip files
    /// </summary>
    public static class ZipManager
    {
        /// <summary>
        /// Create a new zip archive from a list of file
        /// </summary>
        /// <exception cref="ArgumentException">An entry in "files" is a directory</exception>
        /// <exception cref="PathTooLongException">The specified path, file name, or both exceed the system-defined maximum length</exception>
        /// <exception cref="DirectoryNotFoundException">
        ///     The specified "zip" is invalid (for example, it is on an unmapped drive).
        /// </exception>
        /// <exception cref="IOException">An I/O error occurred</exception>
        /// <exception cref="System.Security.SecurityException">The caller does not have the required permission.</exception>
        /// <exception cref="UnauthorizedAccessException">Access to a file in "files" is denied.</exception>
        /// <param name="zip">Zip fullname</param>
        /// <param name="files">List of file to compress</param>
        /// <param name="level">Zip compress level</param>
        public static void Create(string zip, IEnumerable<FileInfo> files, CompressionLevel level = CompressionLevel.Fastest)
        {
            // Deletes any existing archive first, so Create always starts from an empty file.
            FileTools.RemoveFile(zip);
            // Update mode is needed because the file does not exist yet and entries are added to
            // it.
            using (var zipFile = ZipFile.Open(zip, ZipArchiveMode.Update))
            {
                foreach (var v in files)
                    zipFile.CreateEntryFromFile(v.FullName, v.Name, level).LastWriteTime = v.LastWriteTimeUtc;
            }
        }

        /// <summary>
        /// Add a file to a zip container
        /// </summary>
        /// <exception cref="ArgumentException">The specified "file" is a directory</exception>
        /// <exception cref="PathTooLongException">The specified path, file name, or both exceed the system-defined maximum length</exception>
        /// <exception cref="DirectoryNotFoundException">
        ///     The specified "zip" is invalid (for example, it is on an unmapped drive).
        /// </exception>
        /// <exception cref="IOException">
        ///     "zip" already exists.
        ///     -or-
        ///     An I/O error occurred while opening the file specified in destinationFileName.
        /// </exception>
        /// <exception cref="System.Security.SecurityException">The caller does not have the required permission.</exception>
        /// <exception cref="UnauthorizedAccessException">Access to the specified file is denied. </exception>
        /// <exception cref="FileNotFoundException">An error occurred while operating on the specified file.</exception>
        /// <param name="zip">Zip file fullname to add the files in</param>
        /// <param name="file">File to add</param>
        /// <param name="level">Compress level</param>
        public static void Add(string zip, FileInfo file, CompressionLevel level = CompressionLevel.Fastest)
        {
            // Creates the archive if it does not exist. Each call adds a new entry, even if one
            // with that name already exists.
            using (var zipFile = ZipFile.Open(zip, ZipArchiveMode.Update))
                zipFile.CreateEntryFromFile(file.FullName, file.Name, level);
        }

        /// <summary>
        /// Extract content in a specified folder, this operation will override/replace any existing files in the folder
        /// It does not perform any merging/intelligent extraction !
        /// </summary>
        /// <exception cref="ArgumentException">"zip" does not represent a valid file.-or-"zip" is not a valid Zip archive.</exception>
        /// <exception cref="ArgumentNullException">"dir", is null.  </exception>
        /// <exception cref="DirectoryNotFoundException">"zip" or "dir" is not found. </exception>
        /// <exception cref="UnauthorizedAccessException">
        ///     <paramref name="dir" /> specifies a directory to which the user does not have write access.
        /// </exception>
        /// <exception cref="IOException">An extracted file has the same name as an existing directory on the disk.</exception>
        /// <exception cref="PathTooLongException">
        ///     "zip" or "dir" specifies a file or directory that exceeds the system-defined
        ///     maximum length.
        /// </exception>
        /// <exception cref="FileNotFoundException">
        ///     "zip" specifies a file that can not be found.
        /// </exception>
        /// <exception cref="ArgumentException">"zip" already exists.</exception>
        /// <exception cref="NotSupportedException">
        ///     An attempt was made to access a file in the zip archive in a way that
        ///     is not supported by the underlying stream.  For example, attempting to open two overlapping (but unequal)
        ///     subdivisions of the archive simultaneously.
        /// </exception>
        /// <exception cref="InvalidDataException">An extracted file already exists on disk.</exception>
        /// <exception cref="InvalidDataException">
        ///     An attempt was made to extract a file in the zip archive, but the contents were
        ///     not recognized.  For example, this exception will be thrown if an attempt was made to read an archive that is
        ///     password-protected or compressed using a compression algorithm that is not supported by the library.
        /// </exception>
        /// <exception cref="ObjectDisposedException">The ZipArchive has already been closed.</exception>
        /// <param name="zip">Zip file fullname to extract files from</param>
        /// <param name="dir">Directory to extract files in</param>
        public static void ExtractAll(string zip, string dir)
        {
            // Throws if any extracted file already exists in the directory.
            ZipFile.ExtractToDirectory(zip, dir);
        }
    }
}
