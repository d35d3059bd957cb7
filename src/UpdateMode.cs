/*
 * Names the ways the updater can start; MainWindow picks its first view from this value.
 */
namespace Updater
{
    public enum UpdateMode
    {
        Install = 0,
        InstallFromUpdate = 1,
        AutoUpdate = 2,
        ManualUpdate = 3,
    }
}
