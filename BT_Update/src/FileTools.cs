/*
 * Wrappers over System.IO that check for files and directories before acting: copying and creating
 * quietly skip or make the missing folders, and directory parts come from GetDirectoryName.
 */
using System.IO;

namespace BT_Update
{
	public static class FileTools
	{
		/// <summary>
		/// With force, an existing destination is deleted after its attributes (such as read-only)
		/// are reset, before the source is checked, so a missing source still leaves the
		/// destination removed.
		/// </summary>
		public static void MoveFile(string from, string to, bool force = false)
		{
			if (File.Exists(to))
			{
				if (force)
				{
					File.SetAttributes(to, FileAttributes.Normal);
					File.Delete(to);
				}
				else
				{
					throw new IOException("Output file " + to + " already exist, and the movement is not forced !");
				}
			}
			if (File.Exists(from))
			{
				File.Move(from, to);
			}
		}

		public static void RemoveFile(string filename)
		{
			if (File.Exists(filename))
			{
				File.Delete(filename);
			}
		}

		public static void RenameFile(string from, string to, bool force = false)
		{
			MoveFile(from, to, force);
		}

		public static void TryCopy(string from, string to, bool force = false)
		{
			// Both folders are created first, and a copy onto an existing file without force
			// returns without error.
			MakeDirectory(GetDirectoryName(from));
			MakeDirectory(GetDirectoryName(to));
			if (File.Exists(from))
			{
				if (File.Exists(to) && !force)
				{
					return;
				}
				File.Copy(from, to, force);
			}
		}

		public static long GetLength(string fname)
		{
			return new FileInfo(fname).Length;
		}

		public static void MakeDirectory(string dir)
		{
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
		}

		public static string GetDirectoryName(string path)
		{
			// The trailing separator is kept: "C:\a\b.txt" minus "b.txt" gives "C:\a\", and a path
			// ending in a separator comes back whole.
			return path.Substring(0, path.Length - Path.GetFileName(path).Length);
		}

		public static bool CheckFile(string file)
		{
			return File.Exists(file);
		}

		public static void MakeFile(string fileName, string content = null)
		{
			MakeDirectory(GetDirectoryName(fileName));
			if (!CheckFile(fileName))
			{
				File.Create(fileName).Close();
			}
			if (content != null)
			{
				File.WriteAllText(fileName, content);
			}
		}

		public static FileInfo[] GetFiles(string directory, string search = "*")
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(GetDirectoryName(directory));
			return directoryInfo.GetFiles(search);
		}
	}
}
