/*
 * Watches a directory tree for file changes, prints each change to the console in a color chosen
 * by its kind, and can start an external command for every change. Main checks that a directory
 * was given, prints a banner, and then StartWatcher sets up a FileSystemWatcher from the
 * positional arguments. StartWatcher then blocks reading keys until a quit key is pressed. Each
 * event handler prints its line and then calls SomethingHappened, which starts the action. By
 * default the action gets the event's name and full path as arguments. The action and its
 * arguments are held in two static fields that StartWatcher sets before events are enabled.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Permissions;

// wfslog - a small Windows filesystem logger
// =================================================================
// Purposes and features
//   1) Track Windows filesystem change
//   2) Print the time, name and mode of file change
//   3) Run an optional action on every change
// =================================================================
// using this program
// ------------------
//
// start the program from the command line
//
//      wfslog DIR [FILE] [ACTION] [ACTION_ARGUMENTS]
//         i.e.,
//        wfslog C:\WINDOWS *.DLL
//    to trace changes to all DLLs in C:\WINDOWS and all
//    subdirectories
//
//    OR
//
//        wfslog C:\WINDOWS
//    to trace changes to all files in C:\WINDOWS and
//    all subdirectories
//
// (changes are captured and printed continuously,
//  until Q, X, ESC or ENTER is pressed)
// =================================================================

namespace WFSLogX
{
    public class WFSLogX
    {
        /// <summary>
        /// Index 0 holds the program path, so the user's arguments start at 1: DIR is at 1, FILE at
        /// 2, ACTION at 3 and ACTION_ARGUMENTS at 4.
        /// </summary>
        public static string[] args = Environment.GetCommandLineArgs();

        /// <summary>
        /// While this is null or empty, SomethingHappened returns at once and changes are only
        /// printed.
        /// </summary>
        static private string mCallback = null;
        static private string mCallbackArguments = null;

        public static int Main()
        {
            Console.Title = "WFSLogX";

            // A length of 1 means only the program path is present, so no DIR was given; usage is
            // shown and -1 is returned.
            if (args.Length == 1)
            {
                WriteUsage();
                return -1;
            }

            WriteCredits();

            // This call blocks until a quit key is pressed, so returning 0 after it ends the
            // process and the watching.
            StartWatcher();
            return 0;
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        static private void StartWatcher()
        {
            FileSystemWatcher fsWatcher = new FileSystemWatcher()
            {
                Path = args[1],

                // watch all directories and sub-directories
                IncludeSubdirectories = true
            };

            if (args.Length > 1)
            {
                // watch only specific file(s)
                if (args.Length > 2 && !string.IsNullOrEmpty(args[2]))
                    fsWatcher.Filter = args[2];
            }

            // Each optional value is read by its position alone; e.g. "wfslog C:\WINDOWS *.DLL
            // notepad" gives a length of 4, which sets the action and leaves its arguments null.
            if (args.Length >= 4)
                mCallback = args[3];

            if (args.Length >= 5)
                mCallbackArguments = args[4];

            // watch for these types of changes
            fsWatcher.NotifyFilter = NotifyFilters.LastAccess |
                NotifyFilters.LastWrite |
                NotifyFilters.FileName |
                NotifyFilters.DirectoryName;

            // DEFINE WATCH HOOK FUNCTIONS
            // add event handlers to the FileSystemWatcher
            fsWatcher.Changed += new FileSystemEventHandler(OnChanged);
            fsWatcher.Created += new FileSystemEventHandler(OnCreated);
            fsWatcher.Deleted += new FileSystemEventHandler(OnDeleted);
            fsWatcher.Renamed += new RenamedEventHandler(OnRenamed);

            // activate it
            fsWatcher.EnableRaisingEvents = true;

            Console.WriteLine("");
            Console.WriteLine("Press Q / X / ESC / ENTER to quit wfslogX. Captured events will be listed below");
            Console.WriteLine("===============================================================================");
            Console.WriteLine("");

            ConsoleKey key;
            do
            {
                // Passing true keeps the pressed key from being echoed; any other key is ignored
                // and read again.
                key = Console.ReadKey(true).Key;
            }
            while (key != ConsoleKey.Q && key != ConsoleKey.X && key != ConsoleKey.Escape && key != ConsoleKey.Enter);
        }

        // this function is the "single event handler"
        // for all kinds of filesystem changes
        static private void OutputChangeEvent(
            FileSystemEventArgs pArgs,
            ConsoleColor pColor)
        {
            // set fg color
            Console.ForegroundColor = pColor;

            // output message
            Console.WriteLine("({0}): {1} ['{2}']",
                DateTimeOffset.Now.LocalDateTime,
                pArgs.ChangeType,
                pArgs.FullPath);

            // reset color scheme
            Console.ResetColor();

            // The color is reset before the action runs, so a callback error message prints in the
            // default color.
            SomethingHappened(pArgs);
        }

        static private void WriteUsage()
        {
            Console.Clear();
            Console.WriteLine("wfslogX - Windows Filesystem Logger");
            Console.WriteLine("Purposes and features: ");
            Console.WriteLine("  1) Track Windows filesystem change");
            Console.WriteLine("  2) Beep as monitored file(s) change");
            Console.WriteLine("  3) Print the time, name and mode of file change");
            Console.WriteLine();
            Console.WriteLine("Syntax: ");
            Console.WriteLine("  wfslog DIR [FILE] [ACTION] [ACTION_ARGUMENTS]");
            Console.WriteLine("  where");
            Console.WriteLine("    DIR is folder path");
            Console.WriteLine("    FILE is filename (allow wildcard); optional (default *.*)");
            Console.WriteLine("    ACTION is a command / program to execute when *ANY* change occurs");
            Console.WriteLine("    ACTION_ARGUMENTS contains the arguments to pass to ACTION");
            Console.WriteLine();
            Console.WriteLine("*** NOTE ***");
            Console.WriteLine("1) If any one of optional arguments is used, all of them must be specified");
        }

        static private void WriteCredits()
        {
            Console.WriteLine("www.logger-notes.example - a capsule of the author's experience in life");
            Console.WriteLine(">> X Version by Contributor, links.example/contrib");
            Console.WriteLine();
            // Falls back to "*.*" when FILE is absent or empty; e.g. "wfslog C:\WINDOWS" prints
            // 'C:\WINDOWS\*.*'.
            Console.WriteLine(string.Format("wfslog starts to monitor file changes in \n    '{0}\\{1}'",
                       args[1] , args.Length < 3 || string.IsNullOrEmpty(args[2]) ? "*.*" : args[2]));
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        static private void SomethingHappened(FileSystemEventArgs pEvent)
        {
            if (string.IsNullOrEmpty(mCallback))
                return;

            try
            {
                string szCallbackArgs = mCallbackArguments;
                // The default gives two quoted values; e.g. a change to a.dll in C:\WINDOWS passes
                // "a.dll" "C:\WINDOWS\a.dll", and the quotes keep paths with spaces as single
                // arguments.
                if (string.IsNullOrEmpty(mCallbackArguments))
                    szCallbackArgs = string.Format("\"{0}\" \"{1}\"", pEvent.Name, pEvent.FullPath);

                using Process p = new Process()
                {
                    StartInfo = 
                    {
                        UseShellExecute = true,
                        FileName=mCallback,
                        Arguments=szCallbackArgs,
                        CreateNoWindow = true,
                    }
                };

                // With UseShellExecute set, the shell resolves FileName, so ACTION may be a
                // document or a command and not only an executable.
                p.Start();
                // The handler waits at most 5000 ms for the action; the action is not stopped when
                // the wait runs out, and disposing the Process object only frees the handle.
                p.WaitForExit(5000);
            }

            catch (Exception e)
            {
                // Any failure to start the action is printed and swallowed, so the watcher keeps
                // running.
                Console.WriteLine("Error on callback : '{0}'", e.Message);
            }
        }

        // define the event handlers
        private static void OnCreated(Object pObject, FileSystemEventArgs pArgs)
        {
            // Created events print in white, changed in green and deleted in dark magenta.
            OutputChangeEvent(pArgs, ConsoleColor.White);
        }

        private static void OnChanged(Object pObject, FileSystemEventArgs pArgs)
        {
            OutputChangeEvent(pArgs, ConsoleColor.Green);
        }

        private static void OnDeleted(Object pObject, FileSystemEventArgs pArgs)
        {
            OutputChangeEvent(pArgs, ConsoleColor.DarkMagenta);
        }

        private static void OnRenamed(Object pObject, RenamedEventArgs pArgs)
        {
            // Renames are printed here instead of through OutputChangeEvent so the old full path
            // can be shown; Name is relative to the watched directory.
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(
                "({0}): RENAMED '{1}' [was '{2}']",
                    DateTimeOffset.Now.LocalDateTime,
                    pArgs.Name,
                    pArgs.OldFullPath);
            Console.ResetColor();

            // The action then receives the new name and new full path by default.
            SomethingHappened(pArgs);
        }
    }
}
