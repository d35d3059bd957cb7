/*
 * Immutable snapshot reported once per archive entry: entry count, the one-based index of the
 * current entry, and its name.
 */
using System.IO.Compression;

namespace Updater
{
    public class ZipProgress
    {
        public ZipProgress(int total, int processed, string currentItem)
        {
            Total = total;
            Processed = processed;
            CurrentItem = currentItem;
        }

        public int Total { get; }
        public int Processed { get; }
        public string CurrentItem { get; }
    }
}
