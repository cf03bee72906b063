/*
 * Tests the built BlobDrop program end to end by starting it as a child process under dotnet, then
 * checking its exit code, its console output and the blobs it leaves in the local emulator. Run
 * and StartProgram launch the process, and GetContainer opens the container named after a folder's
 * last path segment. ReadBlobs flattens that container into one "name=content" string that can be
 * compared as a whole. Each test works in its own GUID-named temp folder, so its container can't
 * clash with other tests or earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Xunit;

namespace BlobDrop.Tests
{
    /// <summary>
    /// runs the built program against Azurite (started by test.sh)
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// emulator account and key, passed to the program on the command line and used by
        /// GetContainer to read back what it wrote
        /// </summary>
        private const string AccountName = "devstoreaccount1";
        private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        [Fact]
        public void HelpIsShownAndExitsZero()
        {
            // an empty argument list, the help switches in dash, slash and upper-case forms, and
            // the unknown switch -x must all print the syntax and exit 0
            foreach (string[] args in new string[][] { new string[0], new[] { "-h" }, new[] { "-?" }, new[] { "/H" }, new[] { "-x" } })
            {
                (int exitCode, string output) = Run(Path.GetTempPath(), args);
                Assert.Equal(0, exitCode);
                Assert.Contains("Command line syntax:", output);
            }
        }

        [Fact]
        public void TooFewArgumentsExitOne()
        {
            // only part of the folder, account and key on the command line must exit 1, unlike a
            // bare -s, which takes its settings from configuration
            foreach (string[] args in new string[][] { new[] { "-s", "folder" }, new[] { "-r", "folder", "name" } })
            {
                (int exitCode, string output) = Run(Path.GetTempPath(), args);
                Assert.Equal(1, exitCode);
                Assert.Contains("Number of arguments is invalid", output);
            }
        }

        [Fact]
        public void SyncWithCommandLineSettingsUploadsChangesAndDeletes()
        {
            string folder = CreateFolder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "c.txt"), "c");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
            string[] args = new[] { "-s", folder, AccountName, AccountKey };

            Assert.Equal(0, Run(folder, args).ExitCode);
            BlobContainerClient container = GetContainer(folder);
            // files in subfolders come back as blob names with '/' separators, e.g. sub/b.txt
            Assert.Equal("a.txt=a c.txt=c sub/b.txt=b", ReadBlobs(container));
            // the ETag of the untouched file is kept so the second sync can be shown not to
            // re-upload it
            ETag unchanged = container.GetBlobClient("c.txt").GetProperties().Value.ETag;

            File.WriteAllText(Path.Combine(folder, "a.txt"), "changed");
            File.Delete(Path.Combine(folder, "sub", "b.txt"));
            Assert.Equal(0, Run(folder, args).ExitCode);
            Assert.Equal("a.txt=changed c.txt=c", ReadBlobs(container));
            Assert.Equal(unchanged, container.GetBlobClient("c.txt").GetProperties().Value.ETag);
        }

        [Fact]
        public void SyncWithConfigSettingsUploadsTheDropFolder()
        {
            string workingFolder = CreateFolder();
            // the drop container is shared across runs, so the file gets a unique name and the
            // check below uses Contains rather than Equal
            string name = Guid.NewGuid().ToString("N") + ".txt";
            Directory.CreateDirectory(Path.Combine(workingFolder, "drop"));
            File.WriteAllText(Path.Combine(workingFolder, "drop", name), "from config");

            Assert.Equal(0, Run(workingFolder, "-s").ExitCode);
            Assert.Contains(name + "=from config", ReadBlobs(GetContainer("drop")));
        }

        [Fact]
        public void StartFailsOnMissingFolderOrBadKey()
        {
            string folder = CreateFolder();
            // a missing folder, a key that isn't base64, and a key that decodes as base64 but
            // doesn't match the account
            string[][] cases = new string[][]
            {
                new[] { "-s", Path.Combine(folder, "missing"), AccountName, AccountKey },
                new[] { "-s", folder, AccountName, "not base64" },
                new[] { "-s", folder, AccountName, Convert.ToBase64String(new byte[64]) },
            };
            foreach (string[] args in cases)
            {
                (int exitCode, string output) = Run(folder, args);
                Assert.Equal(1, exitCode);
                Assert.Contains("BlobDrop Start() failed", output);
            }
        }

        [Fact]
        public void RunUploadsAndDeletesWhatChangesUntilEnter()
        {
            string folder = CreateFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            BlobContainerClient container = GetContainer(folder);
            // with -r the program keeps watching the folder until a line arrives on standard input
            using (Process process = StartProgram(folder, "-r", folder, AccountName, AccountKey))
            {
                // skip output until the program reports that it is watching, so the files below
                // aren't written before the watcher is running
                while (!process.StandardOutput.ReadLine().StartsWith("Watching"))
                {
                }

                File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
                File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
                // uploads happen in the background after the change, so poll instead of asserting
                // at once
                WaitForBlobs(container, "a.txt=a sub/b.txt=b");

                File.Delete(Path.Combine(folder, "a.txt"));
                WaitForBlobs(container, "sub/b.txt=b");

                // an empty line on stdin ends watch mode; the process gets 30 seconds to exit
                process.StandardInput.WriteLine();
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static void WaitForBlobs(BlobContainerClient container, string expected)
        {
            // up to 100 tries 200 ms apart, about 20 seconds, after which the final Assert reports
            // the last state seen
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (ReadBlobs(container) == expected)
                    {
                        break;
                    }
                }
                catch (RequestFailedException)
                {
                    // a blob deleted between listing and reading
                }
                Thread.Sleep(200);
            }
            Assert.Equal(expected, ReadBlobs(container));
        }

        private static string CreateFolder()
        {
            // "blobdrop-" plus 32 lowercase hex digits is 41 characters, so the folder name also
            // works as a container name
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "blobdrop-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static BlobContainerClient GetContainer(string folder)
        {
            // path-style emulator address: host and port, then account, then container
            return new BlobContainerClient(new Uri("http://localhost:10000/" + AccountName + "/" + Path.GetFileName(folder)),
                                           new StorageSharedKeyCredential(AccountName, AccountKey));
        }

        /// <summary>
        /// the container's blobs as "name=content", in name order
        /// </summary>
        private static string ReadBlobs(BlobContainerClient container)
        {
            List<string> blobs = new List<string>();
            foreach (BlobItem item in container.GetBlobs())
            {
                // DownloadContent reads the whole blob, and its content is turned into text to
                // build the "name=content" entry
                blobs.Add(item.Name + "=" + container.GetBlobClient(item.Name).DownloadContent().Value.Content);
            }
            return string.Join(" ", blobs);
        }

        private static Process StartProgram(string workingFolder, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            // runs BlobDrop.dll from the test's own output folder
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BlobDrop.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.WorkingDirectory = workingFolder;
            // stdin is redirected so the -r test can send Enter, and stdout so tests can read the
            // output
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        private static (int ExitCode, string Output) Run(string workingFolder, params string[] args)
        {
            using (Process process = StartProgram(workingFolder, args))
            {
                // all output is read before WaitForExit so that a full output pipe can't stall the
                // child
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
