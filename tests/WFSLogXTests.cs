/*
 * End-to-end tests that launch the built program, mostly through Terminal, against folders in a
 * temporary directory created for each test. They check the printed events, action runs and exit
 * codes. Each test changes files, waits for the matching line or action effect, then quits with
 * one of the quit keys and expects 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WFSLogX.Tests
{
    public class WFSLogXTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory, which
        /// Dispose removes.
        /// </summary>
        private readonly string mTemp = Directory.CreateTempSubdirectory("wfslog").FullName;

        public void Dispose()
        {
            Directory.Delete(mTemp, true);
        }

        private string Folder(string pName)
        {
            return Directory.CreateDirectory(Path.Combine(mTemp, pName)).FullName;
        }

        [Fact]
        public void NoArgumentsPrintsUsageAndFails()
        {
            // Started without Terminal, since the test reads output to the end and expects the
            // program to exit on its own.
            Process p = Process.Start(new ProcessStartInfo(Terminal.Program) { RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Contains("wfslog DIR [FILE] [ACTION] [ACTION_ARGUMENTS]", output);
            Assert.Equal(255, p.ExitCode);
        }

        [Fact]
        public void WatchesFolderAndSubfoldersUntilQuitKey()
        {
            string dir = Folder("watched"), sub = Folder("watched/sub");
            using Terminal t = new Terminal(dir);
            t.Expect("'" + dir + "\\*.*'");

            File.WriteAllText(Path.Combine(sub, "a.txt"), "x");
            t.Expect("Created ['" + sub + "/a.txt']");
            t.Expect("Changed ['" + sub + "/a.txt']");
            File.Move(Path.Combine(sub, "a.txt"), Path.Combine(sub, "new name"));
            // The new name is shown relative to the watched folder, the old one as a full path.
            t.Expect("RENAMED 'sub/new name' [was '" + sub + "/a.txt']");
            // A key that is not a quit key must leave watching on, which the Deleted line then
            // checks.
            t.Send("k");
            File.Delete(Path.Combine(sub, "new name"));
            t.Expect("Deleted ['" + sub + "/new name']");
            Assert.Equal(0, t.Quit("q"));
        }

        [Fact]
        public void WatchesOnlyFileUnlessItIsEmpty()
        {
            string dir = Folder("watched");
            // Single quotes keep the shell from expanding *.txt, so the program gets the pattern
            // itself.
            using (Terminal t = new Terminal(dir + " '*.txt'"))
            {
                File.WriteAllText(Path.Combine(dir, "a.log"), "x");
                File.WriteAllText(Path.Combine(dir, "a.txt"), "x");
                t.Expect("Created ['" + dir + "/a.txt']");
                // a.log is written first, so its absence after a.txt is reported shows the filter
                // dropped it.
                Assert.DoesNotContain("a.log", t.Output);
                Assert.Equal(0, t.Quit("x"));
            }
            // An empty FILE argument is expected to fall back to the *.* pattern.
            using (Terminal t = new Terminal(dir + " \"\""))
            {
                t.Expect("'" + dir + "\\*.*'");
                File.WriteAllText(Path.Combine(dir, "b.log"), "x");
                t.Expect("Created ['" + dir + "/b.log']");
                Assert.Equal(0, t.Quit("\u001b"));
            }
        }

        [Fact]
        public void RunsActionWithNameAndPath()
        {
            string dir = Folder("watched"), log = Path.Combine(mTemp, "action.log"), action = Path.Combine(mTemp, "action.sh");
            // The script records its argument count and first two arguments, and the space in the
            // file name checks that the name and the path each arrive as one argument.
            File.WriteAllText(action, "#!/bin/sh\necho \"$#|$1|$2\" >> " + log + "\n");
            File.SetUnixFileMode(action, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using Terminal t = new Terminal(dir + " \"\" " + action);

            File.Create(Path.Combine(dir, "a b.txt")).Dispose();
            Terminal.WaitFor(() => File.Exists(log) ? File.ReadAllText(log) : "", "2|a b.txt|" + dir + "/a b.txt\n");
            Assert.Equal(0, t.Quit("\r"));
        }

        [Fact]
        public void RunsActionWithGivenArguments()
        {
            string dir = Folder("watched"), one = Path.Combine(mTemp, "one"), two = Path.Combine(mTemp, "two");
            using Terminal t = new Terminal(dir + " \"\" touch \"" + one + " " + two + "\"");

            File.Create(Path.Combine(dir, "a.txt")).Dispose();
            // The quoted pair reaches the program as one argument; both files existing shows touch
            // got two paths.
            Terminal.WaitFor(() => File.Exists(one) + " " + File.Exists(two), "True True");
            Assert.Equal(0, t.Quit("q"));
        }

        [Fact]
        public void ActionThatCannotStartIsReportedAndWatchingGoesOn()
        {
            string dir = Folder("watched");
            using Terminal t = new Terminal(dir + " \"\" " + Path.Combine(mTemp, "missing"));

            File.Create(Path.Combine(dir, "a.txt")).Dispose();
            // After the failed start is reported, a later event must still be printed.
            t.Expect("Error on callback : '");
            File.Create(Path.Combine(dir, "b.txt")).Dispose();
            t.Expect("Created ['" + dir + "/b.txt']");
            Assert.Equal(0, t.Quit("q"));
        }
    }
}
