/*
 * Migrates 5x data from a fixed migration zip into the current user's CMS folders. Import does
 * nothing unless the zip exists. Otherwise it extracts export files, loading each one as a Bridge,
 * and then extracts the external tools XML. Bridges and ExternalTools keep those results, and
 * GetResults later reads them to write a colored summary into a RichTextBox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Updater
{
    class VELDATOToolsImporter
    {
        private const string MigrationZipFilename = @"c:\haw\migration\5xMigrationTools.zip";

        private string CMSLocalAppDataFolder
        {
            get
            {
                // %AppData%\Local\RalnoDex\CMS
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoDex", "CMS");
            }
        }

        private string CMSAppDataFolder
        {
            get
            {
                // %AppData%\Roaming\RalnoDex\CMS
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalnoDex", "CMS");
            }
        }

        public List<Bridge> Bridges = new List<Bridge>();
        public ExternalTools ExternalTools;

        public void Import()
        {
            if (!MigrationAvailable())
            {
                return;
            }

            // The zip is opened read-only and stays open while both import steps read its entries.
            using (FileStream zipToOpen = new FileStream(MigrationZipFilename, FileMode.Open, FileAccess.Read))
            using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
            {
                ImportExportFolder(archive);
                ImportExternalToolsXml(archive);
            }
        }

        private void ImportExternalToolsXml(ZipArchive zipArchive)
        {
            // destination folder needs to be ..\Roaming\RalnoDex\CMS if not exists.
            // skip if ExternalTools.xml already exists

            Directory.CreateDirectory(CMSAppDataFolder);

            var filename = "ExternalTools.xml";
            var destinationFile = Path.Combine(CMSAppDataFolder, filename);

            if (!File.Exists(destinationFile))
            {
                // Only an entry named exactly ExternalTools.xml at the root of the archive is
                // used.
                var found = zipArchive.Entries.FirstOrDefault(i => i.FullName == filename);
                if (found != null)
                {
                    found.ExtractToFile(destinationFile, true);
                }

                // If the entry is absent, Load finds no file and returns null, so no tools are
                // counted. When the file already existed, this line is skipped and ExternalTools
                // stays null as well.
                ExternalTools = ExternalTools.Load(destinationFile);
            } 
        }
        private void ImportExportFolder(ZipArchive zipArchive)
        {
            string folder = Path.Combine(CMSLocalAppDataFolder, "Export");
            Directory.CreateDirectory(folder);
            // i.Name drops the folder part of the entry, so files from subfolders under Export all
            // land directly in the destination folder.
            zipArchive.Entries.Where(i => i.FullName.StartsWith("Export")).ToList().ForEach(i =>
            {
                var dest = Path.Combine(folder, i.Name);
                // Existing files are left untouched and get no Bridge entry.
                if (File.Exists(dest))
                {
                    // skip if already there
                }
                else
                {
                    var bridge = new Bridge();
                    try
                    {
                        i.ExtractToFile(dest, true);
                        bridge.Load(dest);
                        // The bridge is added even when loading failed, so the summary can report
                        // it. It is then deleted.
                        Bridges.Add(bridge);
                        if (bridge.ErrorLoading)
                        {
                            bridge.Delete();
                        }
                    }
                    catch
                    {
                        // If extraction or loading throws, the bridge is marked as failed and
                        // deleted, but it is not added to Bridges.
                        bridge.ErrorLoading = true;
                        bridge.Delete();
                    }
                }
            });
        }

        internal static bool MigrationAvailable()
        {
            return File.Exists(MigrationZipFilename);
        }

        static readonly string[] suffixes =
        { "Bytes", "KB", "MB", "GB", "TB", "PB" };
        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1. For example, 1536 becomes 1.5
        /// with counter 1, giving "1.5KB". For 600, 600/1024 ≈ 0.59 rounds to 1, giving "0.6KB".
        /// </summary>
        public static string FormatSize(Int64 bytes)
        {
            int counter = 0;
            decimal number = (decimal)bytes;
            while (Math.Round(number / 1024) >= 1)
            {
                number = number / 1024;
                counter++;
            }
            return string.Format("{0:n1}{1}", number, suffixes[counter]);  
        }

        /// <summary>
        /// Replaces the document with a summary list of migrated bridges and tools. Returns true
        /// when any bridge is not valid or any tool is invalid.
        /// </summary>
        public bool GetResults(RichTextBox richTextBox)
        {
            bool bErrors = false;

            richTextBox.Document = new FlowDocument();

            List SummaryResults = richTextBox.AddList();

            // Bridges that failed to load are not counted as migrated.
            var bridges = Bridges?.Count(i => !i.ErrorLoading) ?? 0;
            List bridgeList = SummaryResults.AddList($"{bridges} Bridge(s) migrated from 5x");
            if (bridges > 0)
            {
                bErrors = Bridges.Any(i => !i.Valid);
                foreach (var bridge in Bridges)
                {
                    // A bridge that loaded but is not valid gets a software warning. A bridge that
                    // failed to load gets an error line instead.
                    if (!bridge.Valid && !bridge.ErrorLoading)
                    {
                        var text = bridgeList.AddText($"'{System.IO.Path.GetFileNameWithoutExtension(bridge.PathFilename)}' may require additional software to be installed!");
                        text.Foreground = Brushes.Red;
                    }
                    else if (bridge.ErrorLoading)
                    {
                        var text = bridgeList.AddText($"'{System.IO.Path.GetFileNameWithoutExtension(bridge.PathFilename)}' - unable to import. Error opening data file.");
                        text.Foreground = Brushes.Red;
                    }
                }
            }

            // The null checks make a missing or failed tools import count as zero tools.
            var toolsInvalid = ExternalTools?.Items?.Count(i => !i.Valid) ?? 0;
            List toolList = SummaryResults.AddList($"{ExternalTools?.Items?.Length ?? 0} External Tool(s) migrated from 5x");
            if (toolsInvalid > 0)
            {
                bErrors = true;
                foreach (var tool in ExternalTools.Items.Where(i => !i.Valid))
                {
                    var text = toolList.AddText($"'{System.IO.Path.GetFileNameWithoutExtension(tool.Name)}' may require additional software to be installed!");
                    text.Foreground = Brushes.Red;
                }
            }

            return bErrors;
        }
    }
}
