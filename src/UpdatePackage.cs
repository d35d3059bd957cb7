/*
 * One entry of required.packages and installed.packages: a package that the update needs, where to
 * download it, which machines it is for, and, while installing, the file it was downloaded to.
 */
namespace Updater
{
    public class UpdatePackage
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public string URL { get; set; }
        public string OSBit { get; set; }
        public string SkipIf { get; set; }
        public string LocalFilename { get; set; }
    }
}
