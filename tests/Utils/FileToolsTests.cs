/*
 * Checks FileTools and ZipManager against temp files. A forced move from a missing source must
 * leave the destination alone. MakeFile with a bare name must write into the working directory. A
 * zip entry must take the file's last write time, not its access time. Each test removes what it
 * creates.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Com.Evdanor.Evdanor_transfer.Utils;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    public class FileToolsTests
    {
        [Fact]
        public void AForcedMoveFromAMissingFileKeepsTheDestination()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string destination = Path.Combine(folder, "kept.txt");
            File.WriteAllText(destination, "kept");

            // Force is true, yet the destination must keep its text because there is nothing to
            // move.
            FileTools.MoveFile(Path.Combine(folder, "missing.txt"), destination, true);
            Assert.Equal("kept", File.ReadAllText(destination));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AFileWithoutAFolderIsMadeInTheCurrentOne()
        {
            string name = "evdanor-" + Path.GetRandomFileName();
            // The file lands in the working directory, not in temp, so the finally block deletes
            // it even when the assert fails.
            try
            {
                FileTools.MakeFile(name, "made");
                Assert.Equal("made", File.ReadAllText(name));
            }
            finally
            {
                File.Delete(name);
            }
        }

        [Fact]
        public void AnArchiveEntryHasItsFileWriteTime()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var file = new FileInfo(Path.Combine(folder, "data.txt"));
            File.WriteAllText(file.FullName, "data");
            // Zip entry times are stored with two-second precision, so an even second of 6 can
            // round-trip exactly.
            var written = new DateTime(2020, 1, 2, 3, 4, 6, DateTimeKind.Utc);
            file.LastWriteTimeUtc = written;
            // The access time is pushed 100 days later so that an entry stamped from the wrong
            // time fails the check.
            file.LastAccessTimeUtc = written.AddDays(100);
            // Refresh reloads the cached attributes so the FileInfo given to ZipManager carries
            // the new times.
            file.Refresh();

            string zip = Path.Combine(folder, "data.zip");
            ZipManager.Create(zip, new[] { file });
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(written, archive.Entries.Single().LastWriteTime.DateTime);
            Directory.Delete(folder, true);
        }
    }
}
