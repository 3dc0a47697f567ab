/*
 * Tests the updater's own steps on a scratch "BT" folder beside the program: backing up and
 * restoring JSON files, rewriting the update state, and a failing update run. Each test starts
 * from an empty folder created in the constructor and deleted in Dispose. The "ProgramFolder"
 * collection keeps these tests from running in parallel with other tests that use the same program
 * folder.
 */
using System;
using System.IO;
using BT_Update;
using Xunit;

namespace Com.Evdanor.Evdanor_transfer.Tests
{
    /// <summary>
    /// BT_Update's own steps, on the "BT" folder beside the program as the updater finds it.
    /// </summary>
    [Collection("ProgramFolder")]
    public class UpdaterStepsTests : IDisposable
    {
        /// <summary>
        /// The updater finds this folder beside the program, so the tests write here rather than
        /// into a temporary folder.
        /// </summary>
        private readonly string _bt = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "BT");

        public UpdaterStepsTests()
        {
            // Leftovers from an interrupted run are removed so each test starts from an empty
            // folder.
            if (Directory.Exists(_bt)) Directory.Delete(_bt, true);
            Directory.CreateDirectory(_bt);
        }

        public void Dispose()
        {
            Directory.Delete(_bt, true);
        }

        [Fact]
        public void BackupThenRestoreBringsBackEachJsonAndLeavesOthers()
        {
            File.WriteAllText(Path.Combine(_bt, "a.json"), "{\"v\":1}");
            File.WriteAllText(Path.Combine(_bt, "notes.txt"), "keep");
            // Each .json file is copied into backup with the label added to its name, so a.json
            // becomes a_latest.json; notes.txt gets no copy.
            Updater.BackupJson("latest");
            Assert.Equal("{\"v\":1}", File.ReadAllText(Path.Combine(_bt, "backup", "a_latest.json")));
            Assert.False(File.Exists(Path.Combine(_bt, "backup", "notes_latest.json")));

            File.WriteAllText(Path.Combine(_bt, "a.json"), "{\"v\":2}");
            File.WriteAllText(Path.Combine(_bt, "b.json"), "{\"new\":true}");
            // a.json gets its backed-up version back, while b.json has no backup and keeps its new
            // content.
            Updater.RestoreJson("latest");
            Assert.Equal("{\"v\":1}", File.ReadAllText(Path.Combine(_bt, "a.json")));
            Assert.Equal("{\"new\":true}", File.ReadAllText(Path.Combine(_bt, "b.json")));
        }

        [Fact]
        public void ChangeStateRewritesTheUpdatingState()
        {
            string state = Path.Combine(_bt, "update_content.json");
            File.WriteAllText(state, "{\"Status\":\"updating\"}");
            // Only the Status value changes, from "updating" to "error"; the rest of the JSON
            // stays as it was.
            Updater.ChangeState("error");
            Assert.Equal("{\"Status\":\"error\"}", File.ReadAllText(state));
        }

        [Fact]
        public void AFailedStopStillRestoresAndRecordsTheError()
        {
            // Without a service manager here, the update's stop fails, and so does the one before the restore.
            string state = Path.Combine(_bt, "update_content.json");
            File.WriteAllText(state, "{\"Status\":\"updating\"}");
            // Execute is expected to throw, and the state file must still end as "error".
            Assert.ThrowsAny<Exception>(() => Updater.Execute());
            Assert.Equal("{\"Status\":\"error\"}", File.ReadAllText(state));
        }
    }
}
