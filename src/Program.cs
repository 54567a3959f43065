/*
 * A console updater that looks up the application's install folder in the registry, downloads a
 * zip from the configured link into that folder and, once the download finishes, extracts it and
 * launches the setup program it contains. The download runs asynchronously, so control returns to
 * Main while it runs, and the completion handler ends the process.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;


namespace EspOnline
{
    class Program
    {
        static void Main(string[] args)
        {
            // The download is asynchronous, so ReadLine keeps the process alive until the
            // completion handler calls Environment.Exit; after a failed download the user must
            // press Enter to quit.
            DownloadAndExtracESPOnline();
            Console.ReadLine();
        }
        static void DownloadAndExtracESPOnline()
        {
            string ESPOnlineLink = ConfigurationManager.AppSettings["ESPOnlineLink"];
            // Sets TLS 1.2 process-wide before any request, so the download negotiates that
            // protocol.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string ESPOnlinePath = CheckRegistory();
            // An empty string is how CheckRegistory signals that no folder value was found.
            if (ESPOnlinePath != "")
            {
                if (!Directory.Exists(ESPOnlinePath))
                {
                    Directory.CreateDirectory(ESPOnlinePath);
                }
                DoWork(ESPOnlinePath, ESPOnlineLink);
            }
            else
            {
                Console.WriteLine("Registry entry not found");
            }
        }
        static void DoWork(string extractPath, string zipLink)
        {
            string setupFile = extractPath + "\\ESPOnlineSetup.exe";
            string setupZipFile = extractPath + "\\ESPOnlineSetup.zip";
            // Clearing the attributes first lets a read-only leftover be deleted. The old setup
            // file must go because ExtractToDirectory throws if a file it would write already
            // exists.
            if (File.Exists(setupFile))
            {
                File.SetAttributes(setupFile, FileAttributes.Normal);
                File.Delete(setupFile);
            }
            if (File.Exists(setupZipFile))
            {
                File.SetAttributes(setupZipFile, FileAttributes.Normal);
                File.Delete(setupZipFile);
            }
            using (WebClient wc = new WebClient())
            {
                wc.DownloadProgressChanged += wc_DownloadProgressChanged;
                wc.DownloadFileCompleted += wc_DownloadFileCompleted;
                wc.DownloadFileAsync(new Uri(zipLink), setupZipFile);
            }
        }
        /// <summary>
        /// Each event clears the console, so only the latest percentage stays on screen.
        /// </summary>
        static void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Console.Clear();
            Console.Write("ESPOnline updated..." + e.ProgressPercentage + "%");
        }
        static void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                Console.WriteLine(Environment.NewLine + "Download failed");
                return;
            }
            // The folder is read from the registry again rather than passed in from DoWork.
            string ESPOnlinePath = CheckRegistory();
            ZipFile.ExtractToDirectory(ESPOnlinePath + "\\ESPOnlineSetup.zip", ESPOnlinePath);
            StartEspOnlineSetup(ESPOnlinePath + "\\ESPOnlineSetup.exe");
            Environment.Exit(0);
        }
        private static void StartEspOnlineSetup(string file)
        {
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                // The runas verb asks Windows for elevation. If the user declines, Process.Start
                // throws, the catch below reports it, and the caller still exits.
                processStartInfo.Verb = "runas";
                processStartInfo.FileName = file;
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Environment.NewLine + "Setup could not be started: " + ex.Message);
            }            
        }

        /// <summary>
        /// Returns the install folder, or an empty string if none is found.
        /// </summary>
        private static string CheckRegistory()
        {
            string ESPOnlinePath = string.Empty;
            string ESPOnlinePath32 = string.Empty;

            // The 64-bit view takes precedence: when its key exists, the 32-bit view is never
            // searched, even if no subkey holds a folder value.
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            key = key.OpenSubKey(@"SOFTWARE\ZALDETIA\ESPOnline");

            RegistryKey key32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            key32 = key32.OpenSubKey(@"SOFTWARE\ZALDETIA\ESPOnline");

            if (key != null)
            {
                // Every subkey is checked, and a later match overwrites an earlier one. For
                // example, if subkeys A and B, enumerated in that order, both hold the value, B's
                // folder is returned.
                foreach (var subkey in key.GetSubKeyNames())
                {
                    RegistryKey registryKey = key.OpenSubKey(subkey);
                    if (registryKey.GetValue("ESPOnlineFolder") != null)
                        ESPOnlinePath = registryKey.GetValue("ESPOnlineFolder").ToString();
                    registryKey.Close();
                }
                key.Close();
                if (key32 != null)
                    key32.Close();

                return ESPOnlinePath;
            }
            else
            {
                if (key32 == null)
                    return ESPOnlinePath32;

                foreach (var subkey in key32.GetSubKeyNames())
                {
                    RegistryKey registryKey = key32.OpenSubKey(subkey);

                    if (registryKey.GetValue("ESPOnlineFolder") != null)
                        ESPOnlinePath32 = registryKey.GetValue("ESPOnlineFolder").ToString();
                    registryKey.Close();
                }
                key32.Close();
                return ESPOnlinePath32;
            }

        }
    }    
}
