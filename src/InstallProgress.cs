/*
 * Immutable pair of counts; InstallView turns Processed over Total into a percentage.
 */
namespace Updater
{
    public class InstallProgress
    {
        public InstallProgress(int total, int processed)
        {
            Total = total; Processed = processed;
        }
        public int Total { get; }
        public int Processed { get; }
    }
}
