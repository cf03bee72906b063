/*
 * mirrors a local folder and its subfolders into an Azure blob container named after that folder,
 * uploading new or changed files and deleting blobs whose files are gone. Start opens the
 * container and begins watching, Sync makes one full pass comparing MD5 hashes, and Stop drains
 * and ends the background work. Watcher events only queue upload or delete tasks, which a single
 * worker thread runs in order, while Sync runs its tasks directly on the caller's thread. Both
 * paths share RunTask, which retries and then throws. Start must run before Sync or Stop, since
 * both use the container, the queue and the worker it creates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace Nordetra.BlobDrop
{
    /// <summary>
    /// syncs a local drop folder one way, up to the blob container named after the folder
    /// </summary>
    public class BlobDrop
    {
        /// <summary>
        /// retries after the first attempt, so a task is tried at most four times, with three waits
        /// in between.
        /// </summary>
        private const int RetryCount = 3;
        private const int RetryWaitMilliseconds = 1000;

        private string folder;
        private string accountName;
        private string accountKey;
        private string blobEndpoint;
        private bool consoleOutput;
        /// <summary>
        /// non-null only between a successful Start and Stop, which is how Start tells it is
        /// already running.
        /// </summary>
        private BlobContainerClient container;
        private FileSystemWatcher watcher;
        /// <summary>
        /// filled from watcher event threads and emptied by the single worker thread, which keeps
        /// the tasks in arrival order.
        /// </summary>
        private BlockingCollection<BlobTask> tasks;
        private Thread worker;

        /// <summary>
        /// takes the drop folder and storage account from the app.config settings
        /// </summary>
        public BlobDrop(bool consoleOutput)
            : this(ConfigurationManager.AppSettings["DropFolder"],
                   ConfigurationManager.AppSettings["StorageAccountName"],
                   ConfigurationManager.AppSettings["StorageAccountKey"],
                   consoleOutput)
        {
        }

        /// <summary>
        /// takes the drop folder and storage account as given (the blob endpoint still comes from app.config)
        /// </summary>
        public BlobDrop(string folder, string accountName, string accountKey, bool consoleOutput)
        {
            this.folder = folder;
            this.accountName = accountName;
            this.accountKey = accountKey;
            this.consoleOutput = consoleOutput;
            blobEndpoint = ConfigurationManager.AppSettings["BlobEndpoint"] ?? "https://{0}.blob.core.windows.net";
        }

        /// <summary>
        /// opens the storage account, makes sure the container exists and starts watching the drop
        /// folder; returns false when that fails
        /// </summary>
        public bool Start()
        {
            if (container != null)
            {
                return true;
            }

            try
            {
                // throws when the folder does not exist
                watcher = new FileSystemWatcher(folder);
                // creating the watcher first makes a missing folder fail before any network call.
                BlobServiceClient service = new BlobServiceClient(new Uri(string.Format(blobEndpoint, accountName)),
                                                                  new StorageSharedKeyCredential(accountName, accountKey));
                // the container is named after the folder's last segment in lower case, so a
                // folder named Reports maps to the container reports.
                BlobContainerClient client = service.GetBlobContainerClient(new DirectoryInfo(folder).Name.ToLower());
                client.CreateIfNotExists();
                // assigned only after the container exists, so a failure above leaves container
                // null and a later Start tries again.
                container = client;

                // the queue and worker exist before events are enabled, because the handlers add
                // to the queue as soon as events fire.
                tasks = new BlockingCollection<BlobTask>();
                worker = new Thread(RunQueuedTasks);
                worker.Start();
                watcher.IncludeSubdirectories = true;
                watcher.Created += OnChanged;
                watcher.Changed += OnChanged;
                watcher.Deleted += OnChanged;
                watcher.Renamed += OnRenamed;
                watcher.EnableRaisingEvents = true;
                WriteLine("Watching " + folder);
                return true;
            }
            catch (Exception ex)
            {
                WriteLine("BlobDrop Start: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// uploads each file whose blob is missing or differs, and deletes each blob whose file is gone
        /// </summary>
        public void Sync()
        {
            // a blob stored without a hash has a null entry, which always counts as differing
            // below.
            Dictionary<string, byte[]> blobHashes = new Dictionary<string, byte[]>();
            foreach (BlobItem blob in container.GetBlobs())
            {
                blobHashes[blob.Name] = blob.Properties.ContentHash;
            }

            foreach (string filePath in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string blobName = GetBlobName(filePath);
                byte[] blobHash;
                // removing each matched name leaves only blobs with no local file, which the last
                // loop deletes; a name with no blob leaves blobHash null and forces an upload.
                blobHashes.Remove(blobName, out blobHash);
                if (blobHash == null || !blobHash.AsSpan().SequenceEqual(HashFile(filePath)))
                {
                    RunTask(CreateTask("upload", filePath));
                }
            }

            foreach (string blobName in blobHashes.Keys)
            {
                // a full path is rebuilt so CreateTask can derive the blob name the same way it
                // does for files.
                RunTask(CreateTask("delete", Path.Combine(folder, blobName)));
            }
        }

        /// <summary>
        /// stops watching and returns once the tasks already queued have run
        /// </summary>
        public void Stop()
        {
            // disposing the watcher first stops new events, because adding to the queue after
            // CompleteAdding throws.
            watcher.Dispose();
            tasks.CompleteAdding();
            worker.Join();
            // cleared last, since the queued tasks run by the worker still read the container.
            container = null;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                tasks.Add(CreateTask("delete", e.FullPath));
            }
            else if (File.Exists(e.FullPath))
            {
                tasks.Add(CreateTask("upload", e.FullPath));
            }
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            tasks.Add(CreateTask("delete", e.OldFullPath));
            // the new path is then handled like a change; its ChangeType is Renamed, not Deleted,
            // so it is uploaded if it still exists as a file.
            OnChanged(sender, e);
        }

        /// <summary>
        /// the background worker: runs the queued tasks in order, reporting and dropping each whose retries run out
        /// </summary>
        private void RunQueuedTasks()
        {
            // ends once Stop has called CompleteAdding and the queue is empty.
            foreach (BlobTask task in tasks.GetConsumingEnumerable())
            {
                try
                {
                    RunTask(task);
                }
                catch (Exception ex)
                {
                    WriteLine(task.Action + " " + task.ContainerName + "/" + task.BlobName + " failed: " + ex.Message);
                }
            }
        }

        private BlobTask CreateTask(string action, string filePath)
        {
            BlobTask task = new BlobTask();
            task.Action = action;
            task.FilePath = filePath;
            task.ContainerName = container.Name;
            task.BlobName = GetBlobName(filePath);
            task.RemainingRetryCount = RetryCount;
            return task;
        }

        /// <summary>
        /// runs an upload or delete, retrying after a short wait while retries remain; then throws
        /// </summary>
        private void RunTask(BlobTask task)
        {
            while (true)
            {
                try
                {
                    if (task.Action == "upload")
                    {
                        BlobUploadOptions options = new BlobUploadOptions();
                        options.HttpHeaders = new BlobHttpHeaders();
                        // storing the file's MD5 as the blob's content hash is what lets Sync
                        // later compare the blob with the local file.
                        options.HttpHeaders.ContentHash = HashFile(task.FilePath);
                        container.GetBlobClient(task.BlobName).Upload(task.FilePath, options);
                    }
                    else
                    {
                        container.DeleteBlobIfExists(task.BlobName);
                    }

                    WriteLine(task.Action + " " + task.ContainerName + "/" + task.BlobName);
                    return;
                }
                catch (Exception)
                {
                    // with RetryCount 3 the count goes 3, 2, 1, 0 across failures, and the fourth
                    // failure rethrows.
                    if (task.RemainingRetryCount <= 0)
                    {
                        throw;
                    }

                    task.RemainingRetryCount--;
                    Thread.Sleep(RetryWaitMilliseconds);
                }
            }
        }

        private string GetBlobName(string filePath)
        {
            // for a drop folder C:\drop, the file C:\drop\a\b.txt becomes a/b.txt.
            return Path.GetRelativePath(folder, filePath).Replace(Path.DirectorySeparatorChar, '/');
        }

        private static byte[] HashFile(string filePath)
        {
            using (FileStream stream = File.OpenRead(filePath))
            {
                // reads the whole file to hash it, so the file must be readable when this runs.
                return MD5.HashData(stream);
            }
        }

        private void WriteLine(string message)
        {
            if (consoleOutput)
            {
                Console.WriteLine(message);
            }
        }
    }
}
