/*
 * Runs the built PrimeSwitcher executable in a fresh temp folder and checks what it writes to a
 * grubenv file and what it prints. Each test seeds the grubenv path and calls Run, which puts
 * stubs first on PATH and returns captured output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace PrimeSwitcher.Tests
{
    public class ProgramTests
    {
        private const string Grubenv = "x:\\boot\\grub\\grubenv";

        /// <summary>
        /// Starts the built program in Folder with the repo's stubs/ first on PATH and returns all
        /// that it and the shutdown.exe stand-in print.
        /// </summary>
        private static string Run(string Folder, bool NoEsp)
        {
            // Climbs four levels up from the test output folder to reach the stubs folder.
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));
            var processStartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PrimeSwitcher"));

            processStartInfo.WorkingDirectory = Folder;
            processStartInfo.RedirectStandardOutput = true;
            // Prepending stubs makes its executables win the PATH lookup over any real ones.
            processStartInfo.Environment["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            if (NoEsp)
            {
                processStartInfo.Environment["NO_ESP"] = "1";
            }

            using var process = Process.Start(processStartInfo);
            // Output is read to the end before WaitForExit so a full pipe cannot block the child.
            string Result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Result;
        }

        private static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("primeswitcher").FullName;
        }

        [Fact]
        public void ReplacesGrubenvAndAsksRestart()
        {
            string folder = NewFolder();
            // Where backslash is not a path separator, this whole name is one file directly in the
            // folder.
            string grubenv = Path.Combine(folder, Grubenv);
            File.WriteAllText(grubenv, "saved_entry=other\n");

            string output = Run(folder, false);

            // The length is 25 header chars, plus 14 for fastboot, plus 985 padding, plus one
            // newline, which is 1025.
            string expected = "# GRUB Environment Block\nfastboot=true\n" + new string('#', 985) + "\n";
            Assert.Equal(1025, expected.Length);
            Assert.Equal(Encoding.ASCII.GetBytes(expected), File.ReadAllBytes(grubenv));
            Assert.Contains("restart asked with -r -t 0", output);
            Assert.False(File.Exists(Path.Combine(folder, "x:")));
        }

        [Fact]
        public void WithoutEspLeavesGrubenvAndAsksNoRestart()
        {
            string folder = NewFolder();
            string grubenv = Path.Combine(folder, Grubenv);
            File.WriteAllText(grubenv, "saved_entry=other\n");

            string output = Run(folder, true);

            Assert.Equal("saved_entry=other\n", File.ReadAllText(grubenv));
            Assert.DoesNotContain("restart asked", output);
        }

        [Fact]
        public void GrubenvFolderIsUnrecoverableAndAsksNoRestart()
        {
            string folder = NewFolder();
            // A directory at the grubenv path keeps the program from writing it as a file.
            Directory.CreateDirectory(Path.Combine(folder, Grubenv));

            string output = Run(folder, false);

            // An exact match also proves no restart message was printed.
            Assert.Equal("UNRECOVERABLE ERROR." + Environment.NewLine, output);
        }
    }
}
