/*
 * Prepares the next boot: it frees drive letter x:, mounts the EFI system partition there,
 * replaces the GRUB environment block with fixed content and restarts the machine at once. Main
 * runs each step through ExecuteCmdCommand, which reports the exit code through a ref variable
 * that every call overwrites. Only the exit code of the mount step decides whether the rewrite and
 * restart go ahead.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PrimeSwitcher
{
    class Program
    {
        /// <summary>
        /// Runs the command through cmd /C so that shell built-ins such as del work, blocks until
        /// it exits, then returns its standard output and sets ExitCode.
        /// </summary>
        private static string ExecuteCmdCommand(string Command, ref int ExitCode)
        {
            var processStartInfo = new ProcessStartInfo("cmd.exe", "/C " + Command);
            var process = new Process();
            String Result = string.Empty;

            processStartInfo.CreateNoWindow = false;
            processStartInfo.WindowStyle = ProcessWindowStyle.Normal;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;

            process.StartInfo = processStartInfo;
            process.Start();

            process.WaitForExit();

            Result = process.StandardOutput.ReadToEnd();

            ExitCode = process.ExitCode;
            process.Close();

            return Result;
        }

        /// <summary>
        /// Starts the executable directly, without a shell, and returns its standard error text,
        /// falling back to standard output only if reading standard error throws.
        /// </summary>
        private static string ExecuteCommand(string Command, ref int ExitCode)
        {
            var processStartInfo = new ProcessStartInfo(Command);
            var process = new Process();
            String Result = string.Empty;

            processStartInfo.CreateNoWindow = false;
            processStartInfo.WindowStyle = ProcessWindowStyle.Normal;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;

            process.StartInfo = processStartInfo;
            process.Start();

            process.WaitForExit();

            try {
                Result = process.StandardError.ReadToEnd();
            }catch(Exception) {
                Result = process.StandardOutput.ReadToEnd();
            }

            ExitCode = process.ExitCode;
            process.Close();

            return Result;
        }

        static void Main(string[] args)
        {
            try {
                int exitcode = 0;

                /*
                 * Mount the EFI system partition and rewrite the GRUB environment block, then restart
                 */
                ExecuteCmdCommand("mountvol x: /d", ref exitcode);
                // The preceding /d clears any existing mount point on x: so that /s can use the
                // letter; exitcode is overwritten here, so the check below reflects only this
                // mount.
                ExecuteCmdCommand("mountvol x: /s", ref exitcode);
                if (exitcode == 0)
                {
                    ExecuteCmdCommand("del x:\\boot\\grub\\grubenv", ref exitcode);
                    string grubenv = Path.Combine("x:\\boot\\grub\\grubenv");
                    // Creating and closing the file makes sure it exists before the writer opens
                    // it with append set to false, which replaces any old content.
                    File.CreateText(grubenv).Close();
                    StreamWriter sw = new StreamWriter(grubenv, false);
                    // GRUB's block uses bare line feeds, while the writer's default newline on
                    // Windows would add carriage returns.
                    sw.NewLine = "\n";
                    sw.WriteLine("# GRUB Environment Block");
                    sw.WriteLine("fastboot=true");
                    // The '#' line pads the block, because GRUB reads the environment as a
                    // fixed-size file filled with '#' after the variables.
                    sw.WriteLine("#########################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################################");
                    sw.Flush();
                    sw.Close();
                    // Unmounting before the restart releases the x: letter.
                    ExecuteCmdCommand("mountvol x: /d", ref exitcode);
                    Process.Start("shutdown.exe", "-r -t 0");
                }
            }
            catch (Exception)
            {
                // Any exception in the steps above lands here, so a failed write also skips the
                // unmount and the restart.
                Console.WriteLine("UNRECOVERABLE ERROR.");
            }            
        }
    }
}
