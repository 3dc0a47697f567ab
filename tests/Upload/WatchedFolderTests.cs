using System;
using System.IO;
using System.Linq;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Network;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// Which files of a watched folder are taken into the incoming folder, how, and under which name.
    /// </summary>
    public class WatchedFolderTests
    {
        private static Transfer NewTransfer()
        {
            return new Transfer(ProtocolType.Http, "127.0.0.1", Peers.StandInHttp);
        }

        private static string[] Taken(Transfer transfer)
        {
            // Names beginning with a dot are left out, and the rest are sorted so they can be
            // compared with an ordered array.
            return Directory.GetFiles(transfer.Incoming).Select(Path.GetFileName).Where(n => n[0] != '.').OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// DataLifespan holds in copy mode, where the sources stay.
        /// </summary>
        [Fact]
        public void OnlyIncludedNotExcludedSmallAndRecentFilesAreCopied()
        {
            using (var transfer = NewTransfer())
            {
                // In copy mode the sources stay, so the watched folder's file count shows that
                // nothing was moved.
                transfer.Handler["isCopy"] = true;
                transfer.Handler["DataLifespan"] = "1.00:00:00";
                transfer.Handler["FileIncludingWildcard"] = "*.txt|*.csv";
                DateTime recent = DateTime.UtcNow.AddHours(-1);
                // Of these six recent files, only keep.txt and keep.csv pass: .log is not
                // included, and the ~, .tmp and leading-dot names are expected to be skipped.
                foreach (string name in new[] { "keep.txt", "keep.csv", "skip.log", "~skip.txt", "skip.tmp", ".skip.txt" })
                    transfer.Drop(name, name, recent);
                // This file is two days old against a one-day DataLifespan, so it must not be
                // taken.
                transfer.Drop("old.txt", "old", DateTime.UtcNow.AddDays(-2));
                using (var big = File.Create(Path.Combine(transfer.Watched, "big.txt")))
                    big.SetLength(2147483648); // DirectoryHandler.MaxFileSize
                // All sources exist before Start, so the first scan sees them all.
                transfer.Start();

                Transfer.WaitFor(() => Taken(transfer).Length >= 2);
                // Gives the scanner time to take any further files, so extra files would show up
                // in the next assertion.
                Thread.Sleep(500);
                string date = recent.ToString("yyyyMMdd_HHmmss");
                Assert.Equal(new[] { "keep_" + date + ".csv", "keep_" + date + ".txt" }, Taken(transfer));
                // Eight files are the six recent ones plus old.txt and big.txt, all still present.
                Assert.Equal(8, Directory.GetFiles(transfer.Watched).Length);
            }
        }

        [Fact]
        public void AGrowingFileIsTakenOnlyOnceItStaysUnchanged()
        {
            using (var transfer = NewTransfer().Start())
            {
                string file = transfer.Drop("growing.txt", "");
                // Appends come every 100 ms, within the handler's 300 ms ModificationScanDelay,
                // and nothing may be taken during the 2.5 s of growth.
                for (int i = 0; i < 25; i++)
                {
                    File.AppendAllText(file, i + ";");
                    Thread.Sleep(100);
                    Assert.Empty(Taken(transfer));
                }
                Transfer.WaitFor(() => Taken(transfer).Length == 1);
                // The taken copy must hold all 25 appends, from "0;" to "24;", so it was taken
                // only after the last write.
                Assert.Equal(string.Concat(Enumerable.Range(0, 25).Select(i => i + ";")), File.ReadAllText(Path.Combine(transfer.Incoming, Taken(transfer)[0])));
            }
        }

        [Fact]
        public void AMovedSourceLeavesTheFolderUnlessItIsReadOnly()
        {
            using (var transfer = NewTransfer().Start())
            {
                transfer.Drop("moved.txt", "moved", Transfer.Written);
                // IsReadOnly is set after Drop, so the file is written normally first.
                new FileInfo(transfer.Drop("readonly.txt", "read-only", Transfer.Written)).IsReadOnly = true;

                Transfer.WaitFor(() => Taken(transfer).Length == 2);
                Assert.Equal(new[] { "moved_" + Transfer.Stamp + ".txt", "readonly_" + Transfer.Stamp + ".txt" }, Taken(transfer));
                // The moved source is gone, while the read-only one stays behind even though it
                // was taken.
                Assert.Equal(new[] { "readonly.txt" }, Directory.GetFiles(transfer.Watched).Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// The host name is taken by a folder in the incoming folder, so the first copy fails; the
        /// moved source keeps its name and is taken once the folder is gone.
        /// </summary>
        [Fact]
        public void AMovedSourceWhoseCopyFailedIsTakenOnALaterScan()
        {
            using (var transfer = NewTransfer())
            {
                string blocking = Path.Combine(transfer.Incoming, "blocked_" + Transfer.Stamp + ".txt");
                // A folder under the name the host file will get blocks the copy before Start.
                Directory.CreateDirectory(blocking);
                transfer.Drop("blocked.txt", "blocked", Transfer.Written);
                transfer.Start();

                // The failed copy is detected by a logged message that contains the blocking path.
                Transfer.WaitFor(() => LoggerManager.Log.MessageCache().Any(m => m.Contains(blocking)));
                Directory.Delete(blocking);
                Transfer.WaitFor(() => Taken(transfer).Length == 1);
                // An empty watched folder shows that the retried source was moved, not copied.
                Assert.Empty(Directory.GetFiles(transfer.Watched));
            }
        }

        [Fact]
        public void TheHostNameJoinsPrefixRelativePathNameAndDate()
        {
            using (var transfer = NewTransfer())
            {
                // isRecursiv makes the handler scan subfolders, so the file two levels down is
                // also taken.
                transfer.Handler["DirectoryPathPrefix"] = "site";
                transfer.Handler["isRecursiv"] = true;
                transfer.Drop("top.txt", "top", Transfer.Written);
                transfer.Drop(Path.Combine("run.2", "day", "result.v1.csv"), "deep", Transfer.Written);
                transfer.Start();

                Transfer.WaitFor(() => Taken(transfer).Length == 2);
                // The prefix, the subfolders, the name and the stamp are joined with underscores,
                // and dots inside parts become underscores: run.2/day/result.v1.csv turns into
                // site_run_2_day_result_v1_<Stamp>.csv.
                Assert.Equal(new[] { "site_run_2_day_result_v1_" + Transfer.Stamp + ".csv", "site_top_" + Transfer.Stamp + ".txt" }, Taken(transfer));
            }
        }
    }
}
