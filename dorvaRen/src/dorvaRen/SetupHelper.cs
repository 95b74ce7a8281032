using BRABENIA;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Principal;

namespace dorvaRen
{
    public class SetupHelper
    {
        /// <summary>
        /// Results are OR-ed, so true means at least one step succeeded, not all of them.
        /// </summary>
        public static bool SetupLanlalix()
        {
            bool bReturnValue = false;

            // Both steps always run, because |= does not short-circuit; the netsh call happens
            // even if the hosts edit fails.
            bReturnValue |= InstallModifyHosts();
            bReturnValue |= RemoveAssignedSslCert();

            return bReturnValue;
        }

        public static void SetupInstance()
        {
        }


        private static bool RemoveAssignedSslCert()
        {
            App.Log.Info("Starting SetupHelper.RemoveAssignedSslCert()");

            Process setupProcess = new Process();
            bool bReturn = false;
            try
            {
                setupProcess.StartInfo.UseShellExecute = false;
                setupProcess.StartInfo.RedirectStandardOutput = true;
                setupProcess.StartInfo.FileName = "netsh.exe";

                // Affects only the binding for loopback port 8801; bindings on other addresses or
                // ports are left alone.
                setupProcess.StartInfo.Arguments = "http delete sslcert ipport=127.0.0.1:8801";

                setupProcess.Start();
                // Reading stdout before WaitForExit avoids blocking when the output buffer fills.
                string strProcOut = setupProcess.StandardOutput.ReadToEnd();
                setupProcess.WaitForExit();

                App.Log.Info(strProcOut);
                // Set once netsh has run, whatever its exit code, so output saying no binding
                // exists still counts as success.
                bReturn = true;

                App.Log.Info("SSL Certificate successfully removed");
            }
            catch (Exception e)
            {
                bReturn = false;
                App.Log.Fatal("#ERROR in  SetupHelper.RemoveAssignedSslCert()");
                App.Log.Fatal(" ex: " + e.Message);
                App.Log.Fatal(" st: " + e.StackTrace);
            }
            setupProcess.Dispose();

            App.Log.Info($"Exit SetupHelper.RemoveAssignedSslCert({bReturn})");

            return bReturn;
        }

        private static bool InstallModifyHosts()
        {
            bool bReturnValue = false;

            App.Log.Info("Starting SetupHelper.InstallModifyHosts()");

            try
            {
                // Resolved from the System folder, e.g. C:\Windows\System32 gives
                // C:\Windows\System32\drivers\etc\hosts.
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                bool bEntryExists = false;
                // If the hosts file is missing, bEntryExists stays false and AppendText creates
                // the file with both lines.
                if (File.Exists(hostsPath))
                {
                    string[] hostsContent = File.ReadAllLines(hostsPath);
                    foreach (string line in hostsContent)
                    {
                        // Exact match including the tab and space; differently spaced entries are
                        // not detected and lines get appended again.
                        if (line == "127.0.0.1\t lanlalix-server.example")
                        {
                            bEntryExists = true;
                            break;
                        }
                    }
                }
                // Only the first name is checked; the plain "lanlalix" line is written together
                // with it and never checked on its own, so both lines are appended together or not
                // at all.
                if (bEntryExists == false)
                {
                    using (StreamWriter sw = File.AppendText(hostsPath))
                    {
                        sw.WriteLine("127.0.0.1\t lanlalix-server.example");
                        sw.WriteLine("127.0.0.1\t lanlalix");
                    }
                    App.Log.Info("hosts file sucessfully modified");
                }
                else
                {
                    App.Log.Info("hosts file already contains line");
                }

                // Reached both when the lines were appended and when they already existed, so true
                // means the checked entry is in the file.
                bReturnValue = true;
            }
            catch (Exception e)
            {
                // Any failure to read or append the hosts file ends up here and makes this step
                // return false.
                bReturnValue = false;
                App.Log.Fatal("#ERROR in SetupHelper.InstallModifyHosts()");
                App.Log.Fatal(" ex: " + e.Message);
                App.Log.Fatal(" st: " + e.StackTrace);
            }

            App.Log.Info($"Exit SetupHelper.InstallModifyHosts({bReturnValue})");

            return bReturnValue;
        }
    }
}
