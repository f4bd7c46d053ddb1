/*
 * Runs the built program inside a pseudo-terminal so tests can wait for its output, type keys into
 * it and read its exit code. The constructor starts script and a background line reader that fills
 * a shared buffer. It returns only once the quit prompt appears. Expect and WaitFor poll that
 * buffer, Send writes keys, and Quit or Dispose end the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace WFSLogX.Tests
{
    // Starts the built program in a pseudo-terminal through script(1), since Console.ReadKey
    // refuses redirected input, and collects what it prints.
    sealed class Terminal : IDisposable
    {
        public static readonly string Program = Path.Combine(AppContext.BaseDirectory, "WFSLogX");

        private readonly Process mProcess;
        private readonly StringBuilder mOutput = new StringBuilder();

        public Terminal(string pArguments)
        {
            // script runs the command through a shell, so pArguments is shell text that callers
            // must quote; -e makes script exit with the program's code, which Quit returns.
            mProcess = new Process()
            {
                StartInfo =
                {
                    FileName = "script",
                    ArgumentList = { "-qfec", Program + " " + pArguments, "/dev/null" },
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                }
            };
            // The handler runs on a reader thread, so appends and Output reads share the lock on
            // mOutput.
            mProcess.OutputDataReceived += (pSender, pLine) => { lock (mOutput) mOutput.AppendLine(pLine.Data); };
            mProcess.Start();
            mProcess.BeginOutputReadLine();
            // the watcher is on once this line is printed
            Expect("Press Q / X / ESC / ENTER to quit");
        }

        public string Output { get { lock (mOutput) return mOutput.ToString(); } }

        public void Expect(string pText)
        {
            WaitFor(() => Output, pText);
        }

        public static void WaitFor(Func<string> pRead, string pText)
        {
            // Polls for up to 15 seconds, then fails the test and shows everything read so far.
            Assert.True(SpinWait.SpinUntil(() => pRead().Contains(pText), 15000), "no '" + pText + "' in:\n" + pRead());
        }

        public void Send(string pKeys)
        {
            mProcess.StandardInput.Write(pKeys);
            mProcess.StandardInput.Flush();
        }

        public int Quit(string pKey)
        {
            Send(pKey);
            Assert.True(mProcess.WaitForExit(15000), "still running after a quit key:\n" + Output);
            return mProcess.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, so the program started under script goes
            // too.
            if (!mProcess.HasExited)
                mProcess.Kill(true);
            mProcess.Dispose();
        }
    }
}
