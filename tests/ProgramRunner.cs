/*
 * Locates the repository root by walking up from the test binaries to Program.sln, makes per-test
 * temp folders, and starts built programs under mono with redirected output and an optional
 * environment variable. Run waits at most 30 seconds and returns the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs a built program of this repository under Mono as its users do:
    /// mono &lt;exe&gt; -RequestFile:&lt;request.xml&gt;.
    /// </summary>
    static class ProgramRunner
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        static string FindRoot(string dir)
        {
            // Recurses into parent folders; at the file system root the parent is null and
            // Path.Combine then throws.
            return File.Exists(Path.Combine(dir, "Program.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir));
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Process Start(string exe, string arguments, string storeVariable, string store)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, exe) + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // The environment variable is set only when a name is given; the SharePoint tests pass
            // null.
            if (storeVariable != null)
            {
                start.EnvironmentVariables[storeVariable] = store;
            }
            return Process.Start(start);
        }

        public static int Run(string exe, string requestFile, string storeVariable, string store)
        {
            // The whole -RequestFile argument is quoted so a path with spaces stays one argument.
            using (Process process = Start(exe, "\"-RequestFile:" + requestFile + "\"", storeVariable, store))
            {
                // Draining standard output keeps the child from blocking once the pipe buffer
                // fills.
                process.StandardOutput.ReadToEndAsync();
                // A run that hangs is ended, so that its test fails instead of waiting.
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }
                // Waiting again after Kill ensures the process has ended before ExitCode is read.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
