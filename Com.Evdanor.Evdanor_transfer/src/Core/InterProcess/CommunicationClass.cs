/*
 * Gathers the data passed to the user interface: server status snapshots, file transfer statuses
 * and sender progress. Unfiltered file statuses come from a shared static cache. It is built
 * lazily from the status files of each handler in the downloader's directory list, and the
 * overflow callback sets it to null so that a later request rebuilds it. Filtered requests build a
 * fresh list and skip the cache. SetFileState changes a cached entry in place.
 */
namespace Com.Evdanor.Evdanor_transfer.Core.InterProcess
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security;

    using Com.Evdanor.Evdanor_transfer.Core.Upload;
    using Com.Evdanor.Evdanor_transfer.Core.Files;
    using Com.Evdanor.Evdanor_transfer.Logging;
    using Com.Evdanor.Evdanor_transfer.Utils;

    public class CommunicationClass
    {
        public static int MaxFileInfo = 5000;
        public List<BtFiles> FilesStatus { get; set; }

        public List<ServerCommunication> ServerStatus { get; set; }

        public string RecentLogs { get; set; }

        public static List<ServerCommunication> GetServerStatus(TransferManager transferManager)
        {
            List<ServerCommunication> serverStatus = new List<ServerCommunication>();

            foreach (Server s in transferManager.FileUploader.ServerList)
            {
                serverStatus.Add(new ServerCommunication(s));
            }
            return serverStatus;
        }

        public static List<BtFiles> GetFilesStatus(TransferManager transferManager, string filter)
        {
            IEnumerable<BtFiles> btFiles;

            if (!string.IsNullOrEmpty(filter))
            {
                btFiles = transferManager.BuildFileList(filter);
            }
            else
            {
                if (FilesCache == null)
                    RebuildFileStatus(transferManager);
                btFiles = FilesCache.Get();
            }

            // Dates use the yyyy/MM/dd_HH:mm:ss form with fixed-width fields, so descending string
            // order is newest first; at most MaxFileInfo entries are kept.
            return btFiles.OrderByDescending(p => p.Date)
                .Take(MaxFileInfo)
                .ToList();
        }

        private static void RebuildFileStatus(TransferManager transferManager)
        {
            LoggerManager.Log.Trace("Building cached file status data");
            // Capacity is twice MaxFileInfo per directory handler; for example, 3 handlers give 2
            // × 3 × 5000 = 30000 entries.
            FilesCache = new Cache<string, BtFiles>(max: 2 * transferManager.FileDownloader.DirList.Count * MaxFileInfo, flushFunc: ResetOnOverflow);
            foreach (var handler in transferManager.FileDownloader.DirList)
            {
                foreach (var status in handler.GetStatusFiles())
                {
                    // Cache has no way to hold back the overflow notice, so an overflow here
                    // resets the cache as any other does.
                    FilesCache.Set(status.Filename, status);
                }
            }
        }

        public static Cache<string, BtFiles> FilesCache;

        public static void SetFileState(string filename, FileState state)
        {
            // Names not in the cache are ignored, so a state change made before the cache is
            // built, or after a reset, is not recorded.
            if (FilesCache == null || !FilesCache.IsInCache(filename)) return;

            FilesCache.Apply(filename, files => files.ChangeState(state));
        }

        private static void ResetOnOverflow()
        {
            if (FilesCache == null) return;

            lock (FilesCache)
            {
                LoggerManager.Log.Trace("Resetting cached file status data");
                // Nulling rather than clearing makes the next unfiltered GetFilesStatus call
                // rebuild from the status files.
                FilesCache = null;
            }
        }
    }
    public class SenderCommunication
    {
        public long FileBytes { get; set; }

        public long SendedBytes { get; set; }

        public List<string> SendingList { get; set; }

        public SenderCommunication()
        {
        }

        public SenderCommunication(SendingThread sending)
        {
            this.FileBytes = sending.FilesSize;
            this.SendedBytes = sending.Progress;
            this.SendingList = new List<string>();
            // When the sending thread has no list, SendingList stays empty rather than null; only
            // file names are copied.
            if (sending.List != null)
            {
                foreach (var file in sending.List) this.SendingList.Add(file.Name);
            }
        }
    }
}
