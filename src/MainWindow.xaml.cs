/*
 * At startup, the window replaces the game's mod loader DLL with a freshly downloaded copy and
 * relaunches the game. It finds the game folder from the Steam library list and requires the game
 * to be running. It then kills every instance, downloads into a staging file, and moves that file
 * over the DLL in the game's Managed folder. Finally it writes the old and new file versions to a
 * VERSION file, starts the game and exits. Any failure shows the same message box and exits with
 * code 1.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;

namespace PRUpdater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The staging DLL and the VERSION file both go under ModLoaderAssetsPath, so that folder
        /// must already exist for the download and the write to succeed.
        /// </summary>
        private static readonly string ModsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PolyRoam", "Mods");
        private static readonly string ModLoaderAssetsPath = Path.Combine(ModsPath, "ModLoader");

        public MainWindow()
        {
            InitializeComponent();
            // The update runs inside the constructor, and each normal path through RunUpdates ends
            // in Environment.Exit.
            RunUpdates();
        }

        private void RunUpdates()
        {
            string polyRoamPath = GetPolyRoamPath();

            if (polyRoamPath == null)
            {
                MessageBox.Show("An error occurred while updating PRLoader.");
                Environment.Exit(1);
            }

            Process[] polyroam = Process.GetProcessesByName("PolyRoam");

            // Can't update if the game isn't running.
            if (polyroam.Length == 0)
            {
                MessageBox.Show("An error occurred while updating PRLoader.");
                Environment.Exit(1);
            }

            // Stopping every instance first lets the game's copy of the DLL be deleted.
            // WaitForExit plus the extra second give the process time to release the file.
            foreach (Process proc in polyroam)
            {
                proc.Kill();
                proc.WaitForExit();
            }
            Thread.Sleep(1000);

            string prLoader = Path.Combine(Path.Combine(polyRoamPath, "PolyRoam_Data", "Managed"), "PRLoader.dll");
            string tmpPrLoader = Path.Combine(ModLoaderAssetsPath, "PRLoader.dll");
            string oldVersion = null;
            string newVersion = null;

            try
            {
                using (WebClient webClient = new WebClient())
                {
                    // These are process-wide settings and must be set before DownloadFile so the
                    // request uses TLS 1.2.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    Uri uri = new Uri("https://files.example/PR-ModLoader/raw/master/PRLoader.dll");
                    // Removing a leftover staging copy from an earlier run keeps the later
                    // File.Move target free.
                    if (File.Exists(tmpPrLoader))
                    {
                        File.Delete(tmpPrLoader);
                    }
                    webClient.DownloadFile(uri, tmpPrLoader);

                    // The old version is read before the delete. If the DLL is missing, this
                    // throws, which leads to the error message and exit code 1.
                    FileVersionInfo prLoaderVersion = FileVersionInfo.GetVersionInfo(prLoader);
                    File.Delete(prLoader);
                    File.Move(tmpPrLoader, prLoader);
                    FileVersionInfo newPrLoaderVersion = FileVersionInfo.GetVersionInfo(prLoader);

                    oldVersion = prLoaderVersion.FileVersion;
                    newVersion = newPrLoaderVersion.FileVersion;
                }
            }
            catch
            {
                MessageBox.Show("An error occurred while updating PRLoader.");
                Environment.Exit(1);
            }

            // FileVersion is null when a DLL has no version resource. In that case no VERSION file
            // is written.
            if (oldVersion != null && newVersion != null)
            {
                // VERSION holds two lines, old version first, new version second.
                string[] changes = { oldVersion, newVersion};

                using (StreamWriter writer = new StreamWriter(Path.Combine(ModLoaderAssetsPath, "VERSION")))
                {
                    foreach (string change in changes)
                    {
                        writer.WriteLine(change);
                    }
                }
            }

            Process.Start("steam://rungameid/2702470");
            Environment.Exit(0);
        }

        private string GetPolyRoamPath()
        {
            // Falls back to the default path when the key or value is absent, because GetValue
            // returns null for a missing key.
            string steamPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Valve\\Steam", "InstallPath", @"C:\Program Files (x86)\Steam") ?? @"C:\Program Files (x86)\Steam";
            string vdfPath = Path.Combine(steamPath, @"steamapps\libraryfolders.vdf");
            if (File.Exists(vdfPath))
            {
                string fileContent = File.ReadAllText(vdfPath);
                // Every quoted token becomes a candidate, so keys and numbers simply fail
                // Directory.Exists. For example, the tokens "path" and "D:\Games" leave only the
                // existing directory.
                var paths = fileContent.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var path in paths)
                {
                    if (Directory.Exists(path))
                    {
                        string polyRoamPath = Path.Combine(path, "steamapps", "common", "PolyRoam");
                        // The first library folder that contains the executable wins.
                        if (Directory.Exists(polyRoamPath) && File.Exists(Path.Combine(polyRoamPath, "PolyRoam.exe")))
                        {
                            return polyRoamPath;
                        }
                    }
                }
            }

            // Reached when the list file is missing or no library holds the game.
            return null;
        }
    }
}
