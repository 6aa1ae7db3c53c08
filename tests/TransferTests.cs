/*
 * Tests uploads from a device entry. PickFiles writes small files into a new folder and points
 * QV_UPLOAD_FOLDER at it, and the upload item then uploads them. OnStatus adds a handler to the
 * shared transfer engine's status event. Because the engine is one instance kept across runs, a
 * handler a test adds must be removed again, as Run.Dispose does for the plug-in's own. The
 * handlers read the entry's rewritten items on each status and steer the upload by pausing it, or
 * by stopping and restarting the device.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using ObsaVio.WDTransfer;
using ObsaVio.WDTransfer.Models.FileTransfer;
using Xunit;

namespace ObsaVio.QuickViewPlugin.Tests
{
    [Collection("plug-in")]
    public class TransferTests
    {
        /// <summary>
        /// Status texts join two lines with the platform newline, so expected strings are built
        /// with it.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        private static void PickFiles(params string[] names)
        {
            // A new folder on each call keeps files of earlier tests out of the upload.
            string folder = Path.Combine(Stage.Root, "upload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string name in names)
            {
                File.WriteAllText(Path.Combine(folder, name), "content of " + name);
            }
            Environment.SetEnvironmentVariable("QV_UPLOAD_FOLDER", folder);
        }

        /// <summary>Runs action on each status of the transfer, after the plug-in has taken it.</summary>
        private static EventHandler<TransferStatusEventArgs> OnStatus(Action<TransferStatus> action)
        {
            EventHandler<TransferStatusEventArgs> handler = (sender, args) => action(args.Status);
            WDTransferMain.GetInstance().TransferStatusEvent += handler;
            return handler;
        }

        [Fact]
        public void UploadStatusRewritesTheNasEntryAndPostsTheChangesOfState()
        {
            PickFiles("a.txt", "b.txt", "c.txt");
            using (var nas1 = Stage.Device("nas1"))
            using (var run = new Run(nas1.State.Address))
            {
                var entry = run.WaitForEntry("nas1");
                var seen = new ConcurrentQueue<string[]>();
                var handler = OnStatus(status =>
                {
                    seen.Enqueue(Run.Texts(entry));
                    // Only the first running status for file 1 pauses; seen.Count == 1 keeps the
                    // statuses for file 1 after resuming from pausing again.
                    if (status.Status == TransferStatusEnum.TRANSFER_RUNNING && status.Count == 1 && seen.Count == 1)
                    {
                        WDTransferMain.GetInstance().Pause();
                    }
                    // When file 3 starts and the device already holds two files, the device is
                    // stopped; IsRunning keeps repeated statuses from stopping it twice.
                    if (status.Status == TransferStatusEnum.TRANSFER_RUNNING && status.Count == 3 && nas1.IsRunning && nas1.Files.Count == 2)
                    {
                        nas1.Stop();
                    }
                    // The pause for a lost connection restarts the device, so the upload can go on
                    // and Connection restored is posted.
                    if (status.Status == TransferStatusEnum.TRANSFER_PAUSED_network_connection_lost)
                    {
                        nas1.Start();
                    }
                });
                try
                {
                    Run.Click(Run.Item(entry, "Upload files"));
                    Stage.Until(() => Run.Item(entry, "Resume upload") != null, "the upload to pause");
                    // The first snapshot shows the entry rewritten at once: progress text with no
                    // estimate yet, then Pause and Cancel in place of the usual items.
                    Assert.Equal(new[] { "Uploading file 1 of 3" + NL + "Time remaining: calculating", "Pause upload", "Cancel upload" }, seen.First().Take(3));
                    Assert.Equal(new[] { "Uploading file 1 of 3" + NL + "Upload paused", "Resume upload", "Cancel upload" }, Run.Texts(entry).Take(3));
                    // The progress line is a disabled item, so it cannot be clicked.
                    Assert.False(entry.Children.OfType<WDMenu.Factories.MenuOption>().First().IsEnabled);

                    Run.Click(Run.Item(entry, "Resume upload"));
                    // The wait also spans the stop and restart the handler makes during file 3.
                    run.WaitFor("nas1 - Upload complete");
                    // Once the upload completes, the entry is back to its normal items.
                    Assert.Equal(new[] { "Upload files", "-", "Open" }, Run.Texts(entry).Take(3));
                    // At least one status during file 2 showed a computed time remaining, not
                    // "calculating".
                    Assert.Contains(seen, texts => texts[0].StartsWith("Uploading file 2 of 3" + NL + "Time remaining: ") && !texts[0].EndsWith("calculating"));
                    // Files land under Public/, which is stripped before the comparison; all three
                    // arrive despite the pause and the lost connection.
                    Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, nas1.Files.Keys.Select(k => k.Substring("Public/".Length)).OrderBy(k => k));
                    Assert.Equal("Reconnecting to nas1. The upload to nas1 has been paused.", run.WaitFor("nas1 - Connection lost").Description);
                    Assert.Equal("The connection to the device is back. The upload goes on.", run.WaitFor("nas1 - Connection restored").Description);
                    Assert.Equal("All files were uploaded.", run.WaitFor("nas1 - Upload complete").Description);
                }
                finally
                {
                    WDTransferMain.GetInstance().TransferStatusEvent -= handler;
                }
            }
        }

        [Fact]
        public void FilesTheDeviceRefusesEndAsUploadErrors()
        {
            PickFiles("a.txt", "b.txt");
            using (var nas2 = Stage.Device("nas2"))
            using (var run = new Run(nas2.State.Address))
            {
                // With b.txt already on the device, that upload is refused, so the summary counts
                // one of two uploaded and one error.
                nas2.Files["Public/b.txt"] = new byte[0];
                var entry = run.WaitForEntry("nas2");
                Run.Click(Run.Item(entry, "Upload files"));
                var notification = run.WaitFor("nas2 - Upload complete");
                Assert.Equal("1 of 2 files were uploaded. 1 file could not be uploaded.", notification.Description);
                // An error item with its count follows Upload files, and clicking it prints the
                // failed file names.
                Assert.Equal(new[] { "Upload files", "1 upload error", "-" }, Run.Texts(entry).Take(3));
                Assert.Contains("b.txt", Stage.Printed(() => Run.Click(Run.Item(entry, "1 upload error"))));
            }
        }

        [Fact]
        public void LaunchWDTransferOpensTheTransferToSelectADevice()
        {
            using (var run = new Run(""))
            {
                // ExternalNotification takes the host's argument array, whose second element names
                // the action.
                string printed = Stage.Printed(() => run.Plugin.ExternalNotification(new[] { "host", "LaunchWDTransfer" }));
                Assert.Contains("Select the device to upload to", printed);
            }
        }

        [Fact]
        public void DisposeEndsTheTransferAndTheAlertChecks()
        {
            PickFiles("a.txt", "b.txt");
            using (var nas1 = Stage.Device("nas1"))
            using (var run = new Run(nas1.State.Address))
            {
                var entry = run.WaitForEntry("nas1");
                var handler = OnStatus(status =>
                {
                    if (status.Status == TransferStatusEnum.TRANSFER_RUNNING)
                    {
                        WDTransferMain.GetInstance().Pause();
                    }
                });
                Run.Click(Run.Item(entry, "Upload files"));
                // The handler pauses at the first running status, so the upload is held when the
                // run is disposed.
                Stage.Until(() => Run.Item(entry, "Resume upload") != null, "the upload to pause");
                WDTransferMain.GetInstance().TransferStatusEvent -= handler;

                run.Dispose();
                // Disposing the run mid-upload ends the transfer, and the engine's last status is
                // complete with errors.
                Assert.Equal(TransferStatusEnum.TRANSFER_COMPLETE_errors, WDTransferMain.GetInstance().GetTransferStatus().Status);
                // Six seconds give any pending alert check time to post; none for nas1's address
                // may appear.
                Thread.Sleep(6000);
                Assert.DoesNotContain(run.Notifications, n => n.Type == nas1.State.Address);
            }
        }
    }
}
