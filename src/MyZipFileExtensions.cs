/*
 * Extracts every entry of a zip archive into a folder, reporting progress before each entry, and
 * stops on any entry that would land outside that folder. The three-argument form never overwrites
 * existing files. The four-argument form passes its overwrite flag to ExtractToFile.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace Updater
{
    public static class MyZipFileExtensions
    {
        public static void ExtractToDirectory(this ZipArchive source, string destinationDirectoryName, IProgress<ZipProgress> progress)
        {
            ExtractToDirectory(source, destinationDirectoryName, progress, false);
        }

        public static void ExtractToDirectory(this ZipArchive source, string destinationDirectoryName, IProgress<ZipProgress> progress, bool overwrite)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (destinationDirectoryName == null)
                throw new ArgumentNullException("destinationDirectoryName");

            // Note that this will give us a good DirectoryInfo even if destinationDirectoryName exists:
            DirectoryInfo directoryInfo = Directory.CreateDirectory(destinationDirectoryName);
            string destinationDirectoryFullPath = directoryInfo.FullName;
            // The trailing separator makes the prefix test below exact: for destination C:\out\, a
            // resolved C:\out2\a.txt fails while C:\out\a.txt passes.
            if (!destinationDirectoryFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                destinationDirectoryFullPath += Path.DirectorySeparatorChar;
            int i = 0;
            foreach (ZipArchiveEntry entry in source.Entries)
            {
                i++;
                string fileDestinationPath = Path.GetFullPath(Path.Combine(destinationDirectoryFullPath, entry.FullName));

                // GetFullPath collapses .. segments, so an entry named ..\x.txt resolves above the
                // destination and extraction stops with an IOException. Entries already written
                // stay on disk.
                if (!fileDestinationPath.StartsWith(destinationDirectoryFullPath, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("File is extracting to outside of the folder specified.");

                // The counter is one-based and incremented before reporting, so the last report
                // has Processed equal to Total.
                var fileDestinationPathInfo = new ZipProgress(source.Entries.Count, i, entry.FullName);
                progress.Report(fileDestinationPathInfo);

                // An entry name ending in a separator has no file-name part and is treated as a
                // directory; such an entry carrying bytes is rejected.
                if (Path.GetFileName(fileDestinationPath).Length == 0)
                {
                    // If it is a directory:

                    if (entry.Length != 0)
                        throw new IOException("Directory entry with data.");

                    Directory.CreateDirectory(fileDestinationPath);
                }
                else
                {
                    // If it is a file:
                    // Create containing directory:
                    Directory.CreateDirectory(Path.GetDirectoryName(fileDestinationPath));
                    entry.ExtractToFile(fileDestinationPath, overwrite);
                }
            }
        }
    }
}
