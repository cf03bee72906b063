/*
 * Parses the first command-line option and then hosts a BlobDrop object that syncs a local folder
 * up to a blob container, either once or until the user presses Enter. Settings come from
 * app.config unless a folder, an account name and a key follow the option. Control always passes
 * through the same order: parse the flags, validate the argument count, optionally print help and
 * exit, construct BlobDrop, call Start, then either Sync and exit or keep running until Stop. Each
 * failure path ends the process with exit code 1.
 */
using System;
using Nordetra.BlobDrop;

namespace BlobDropConsole
{
    /// <summary>
    /// program to host and run Blob Drop
    /// </summary>
    class Program
    {
        /// <summary>
        /// main entry point for Blob Drop
        /// </summary>
        static void Main(string[] args)
        {
            // args:  can run with no command line parameters to get help
            //        or can specify the following ...

            // -r            <--- has to run indefinitely
            // -s            <--- performs sync and return

            bool showHelp = false;
            // At most one of showHelp, run and syncAndReturn is set by the parsing below;
            // useCommandLineSettings can only become true together with run or syncAndReturn.
            bool run = false;
            bool syncAndReturn = false;
            bool useCommandLineSettings = false;

            // if no arguments given on the command line, just show help
            if (args.Length == 0)
            {
                // An empty command line is treated the same as an explicit help request.
                showHelp = true;
            }
            else
            {
                // Only the first argument is an option, and it is normalised so "/S", "-S" and
                // "-s" all become "-s"; every slash in it is replaced, not just the leading one.
                string arg0 = args[0].ToLower().Replace("/", "-");
                switch (arg0)
                {
                    case "-?":
                    case "-h":
                        {
                            showHelp = true;
                        } break;

                    // Any argument after "-r", even a single one, switches from config settings to
                    // command-line settings.
                    case "-r":
                        {
                            run = true;
                            if (args.Length > 1) useCommandLineSettings = true;
                        } break;

                    case "-s":
                        {
                            syncAndReturn = true;
                            if (args.Length > 1) useCommandLineSettings = true;
                        } break;

                    // An unrecognised option falls through to help, which leaves
                    // useCommandLineSettings false so the count check below cannot reject it.
                    default:
                        {
                            showHelp = true;
                        } break;
                }
            }

            // Command-line settings need the option plus folder, name and key, so at least four
            // arguments; for example "-s c:\BlobDrop MyStorageAccount" has three and is rejected,
            // while extra arguments past the fourth are ignored.
            if (useCommandLineSettings && args.Length < 4)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Number of arguments is invalid (use -h for help)");
                Console.ForegroundColor = ConsoleColor.White;
                // The colour is reset to white before exiting so the console is not left red.
                Environment.Exit(1);
            }
            
            // if no command line parameters given show help and exit
            if (showHelp)
            {
                // The help screen clears the console first and always ends with exit code 0, even
                // when it was reached through an unknown option.
                Console.Clear();
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("Blob Drop: a community donation from Nordetra (blobdrop.codeplex.com)");
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("Blob Drop syncs a local file folder to a Windows Azure blob container.");
                Console.WriteLine("Currently Blob Drop syncs in one direction only (up to blob storage).");
                Console.WriteLine();
                Console.WriteLine("The local drop folder and blob storage account credentials can be set in app.config or specified on the command line.");
                Console.WriteLine();
                Console.WriteLine("Blob Drop can also be run as a Windows Service (install BlobDropService.exe)");
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("Command line syntax:");
                Console.WriteLine();
                Console.WriteLine("BlobDrop -r ........................ run service on console, using config");
                Console.WriteLine("BlobDrop -r <folder> <name> <key> .. run service on console using params");
                Console.WriteLine("BlobDrop -s ........................ run a folder sync then exit, using config");
                Console.WriteLine("BlobDrop -s <folder> <name> <key> .. run a folder sync then exit, using params");

                Console.WriteLine();
                Console.WriteLine("Examples:");
                Console.WriteLine();

                Console.WriteLine("BlobDrop -r");
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("(run service on the console using config settings");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine();

                Console.WriteLine("BlobDrop -s");
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("(run a sync and exit using config settings)");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine();

                Console.WriteLine("BlobDrop -r c:\\\\BlobDrop MyStorageAccount AXs45SrD...G8SF==");
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("(run service on the console using command line parameters)");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine();

                Console.WriteLine("BlobDrop -s c:\\\\BlobDrop MyStorageAccount AXs45SrD...G8SF==)");
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("(run a sync and exit using command line parameters)");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.White;

                // Exiting here means no BlobDrop object is ever created when help is shown.
                Environment.Exit(0);
            }
            
            // set up BlobDrop class
            BlobDrop blobDrop = null;

            // create the BlobDrop class using configuration (app.config) settings
            if (!useCommandLineSettings)
            {
                // This constructor takes its drop folder and storage credentials from app.config.
                blobDrop = new BlobDrop(true);
            }
            else // otherwise use the params passed from the command line
            {
                // Command line syntax:
                // ====================
                //
                // BlobDrop -r c:\BlobDrop MyStorageAccount AXs45SrD...G8SF==
                // BlobDrop -s c:\BlobDrop MyStorageAccount AXs45SrD...G8SF==
                //
                // folder = args[1]  c:\BlobDrop
                // account name = args[2]  MyStorageAccount
                // account key = args[3]  AXs45SrD...G8SF==

                blobDrop = new BlobDrop(args[1], args[2], args[3], true);
            }

            // launch sync
            bool syncLaunched = blobDrop.Start();
            // A false result from Start stops the process with exit code 1 before any sync or run
            // mode is attempted.
            if (!syncLaunched)
            {
                Console.WriteLine("BlobDrop Start() failed");
                Environment.Exit(1);
            }

            // Sync mode performs one Sync after the successful Start and then exits, so control
            // never reaches the run block below.
            if (syncAndReturn)
            {
                try
                {
                    blobDrop.Sync();

                    Console.ForegroundColor = ConsoleColor.White;

                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    // Any exception from Sync is printed in full, including its stack trace, and
                    // gives exit code 1.
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Exception: " + ex.ToString());
                    Console.ForegroundColor = ConsoleColor.White;

                    Environment.Exit(1);
                }
            }

            // Run mode calls Start again after the earlier successful call, and it applies the
            // same false-means-exit-1 check to that second result.
            if (run)
            {
                try
                {
                    syncLaunched = blobDrop.Start();
                    if (!syncLaunched)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("BlobDrop Start() failed");
                        Console.ForegroundColor = ConsoleColor.White;
                        Environment.Exit(1);
                    }

                    // run indefinitely
                    Console.ReadLine();

                    // returned from ReadLine() - stop
                    Console.ForegroundColor = ConsoleColor.White;
                    // ReadLine returns when the user presses Enter or the input stream ends, and
                    // only then is Stop called; after Stop, Main returns normally, so the exit
                    // code is 0.
                    blobDrop.Stop();
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by the second Start, by the wait on the console or by Stop
                    // all end here with exit code 1, so Stop is skipped if Start or the wait
                    // throws.
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Exception: " + ex.ToString());
                    Console.ForegroundColor = ConsoleColor.White;

                    Environment.Exit(1);
                }
            }
        }

    }
}
