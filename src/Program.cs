/*
 * Upgrades the machine's .NET Framework by reading the installed release number from the registry,
 * downloading the installer next to the executable if it is missing, and running it silently. Main
 * first captures the original console writer and redirects Console to a log file beside the
 * executable. It then calls Net46AlreadyInstalled and DownloadUpgrade in that order. The static
 * WriteLine helper echoes every message to both the original console and the log. The installer's
 * exit code, or 1 on failure, becomes the process exit code.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace DotnetUpgrader
{
    class Program
    {
        static String link = "https://go.microsoft.com/fwlink/?linkid=780600";
        /// <summary>
        /// This is only the relative part of the path; Main prepends the executable's directory
        /// once, so DownloadUpgrade and the install step both see the full path.
        /// </summary>
        static String fileName = "\\\\upgrade\\\\NDP462-KB3151800-x86-x64-AllOS-ENU.exe";
        static String upgradeLogPath = "dotnetnupgraderlog.txt";

        /// <summary>
        /// WriteLine writes through this field, so it must be set before any WriteLine call.
        /// </summary>
        static TextWriter oldOut;
        static void Main(string[] args)
        {
            oldOut = Console.Out;
            try
            {
                // File.CreateText truncates any log left from an earlier run.
                var logDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var logFile = logDir + "\\" + upgradeLogPath;
                using (StreamWriter writer = File.CreateText(logFile))
                {

                    //redirect all Console.WriteLine statements to the console AND a text file
                    Console.SetOut(writer);

                    //set right path
                    fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + fileName;

                    //check to see if we've already got 4.6.2 installed...if we do, no need to reinstall \ upgrade
                    //also checkout file download
                    if (!Net46AlreadyInstalled() && DownloadUpgrade())
                    {
                        try
                        {
                            WriteLine("Installing .NET 4.6.2 Framework...");
                            Process P = new Process();
                            P.EnableRaisingEvents = true;
                            P.ErrorDataReceived += P_ErrorDataReceived;
                            P.OutputDataReceived += P_OutputDataReceived;
                            P.Exited += P_Exited;

                            // The installer runs quietly without a restart, and its own log goes
                            // beside it with the extension swapped to .log.
                            P.StartInfo =
                                new ProcessStartInfo(fileName,
                                    String.Format("/q /norestart /log \"{0}\"",
                                        Path.ChangeExtension(fileName, ".log")));
                            // UseShellExecute must be false for redirection; the handlers only
                            // start receiving lines once BeginOutputReadLine and
                            // BeginErrorReadLine run after Start.
                            P.StartInfo.UseShellExecute = false;
                            P.StartInfo.RedirectStandardOutput = true;
                            P.StartInfo.RedirectStandardError = true;

                            P.Start();
                            P.BeginOutputReadLine();
                            P.BeginErrorReadLine();

                            WriteLine("Process started...waiting");

                            // Wait until the process or the user ends the program.
                            while (!P.HasExited)
                            {
                                Thread.Sleep(1000);
                            }
                            // The parameterless WaitForExit also waits for redirected output to
                            // drain, so late lines reach the log before the exit code.
                            P.WaitForExit();

                            WriteLine("Exit code: {0}", P.ExitCode);

                            //propogate error to bootstrap installer
                            Environment.ExitCode = P.ExitCode;
                        }
                        catch (Exception e)
                        {
                            WriteLine("EXCEPTION: {0}", e.Message);
                            Environment.ExitCode = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This writes to the captured console because the log writer may never have been
                // created.
                oldOut.WriteLine(ex.Message);
                oldOut.WriteLine(ex.StackTrace);
                Environment.ExitCode = 1;
            }

            // Restoring the writer keeps later Console use off the disposed log writer.
            Console.SetOut(oldOut);
        }



        /// <summary>
        /// Console is pointed at the log file by Main, so each message lands in both places.
        /// </summary>
        public static void WriteLine(String format, params object[] args)
        {
            oldOut.WriteLine(format, args);
            Console.WriteLine(format, args);
        }

        static void P_Exited(object sender, EventArgs e)
        {
        }

        // Write any errors, and pass the parent process any potential help text
        static void P_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of the stream, so it is skipped rather than logged as an
            // empty line.
            if (e.Data != null)
                WriteLine("{0}", e.Data);
        }

        static void P_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                WriteLine("{0}", e.Data);
        }

        static bool DownloadUpgrade()
        {
            bool retval = true;
            WriteLine("Checking for installer");
            // An existing file at the path is reused as is.
            if (!File.Exists(fileName))
            {
                try
                {
                  
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    WriteLine("Downloading .NET installer");
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    WebClient myWebClient = new WebClient();
                    // When DOTNETUPGRADER_LINK is set, it replaces the default download address.
                    link = Environment.GetEnvironmentVariable("DOTNETUPGRADER_LINK") ?? link;
                    myWebClient.DownloadFile(link, fileName);
                    retval = true;
                }
                catch (WebException e)
                {
                    // Only WebException is handled here; other failures, such as directory
                    // creation errors, reach Main's outer handler, which also sets exit code 1.
                    WriteLine("EXCEPTION: {0}", e.Message);
                    retval = false;
                    Environment.ExitCode = 1;
                }
            }
            return retval;
        }

        static bool Net46AlreadyInstalled()
        {
            WriteLine("Checking current .NET version");
            int release=0;
            try
            {
                // A missing key makes GetValue return null and the int cast throw, which the empty
                // catch absorbs, leaving release at 0. A missing value under an existing key
                // yields the default 0 directly.
                release = (int)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release", 0);
            }
            catch { }

            WriteLine("Current .NET version (release#): {0}", release);

            // Any release at or above the constant, such as 394802, returns true.
            return release >= NET462VERSION;
        }

        public const int NET462VERSION = 394802;

    }
}
