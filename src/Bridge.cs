using System.IO;
using System.Xml.Serialization;

namespace Updater
{
    class Bridge
    {
        public string PathFilename { get; set; }

        public bool Valid { get; set; }
        public bool ErrorLoading { get; set; }

        public void Load(string filename)
        {
            PathFilename = filename;

            try
            {
                // Create an instance of the XmlSerializer specifying type and namespace.
                var s = new XmlSerializer(typeof(CMSBridge));

                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    var cmsBridge = s.Deserialize(fs) as CMSBridge;
                    Valid = HasValidProgram(cmsBridge);
                }
            }
            catch
            {
                ErrorLoading = true;
            }
        }

        public static bool HasValidProgram(CMSBridge model)
        {
            if (model == null)
                return false;
            if (model.Program == null)
                return true;
            if (string.IsNullOrEmpty(model.Program.PathFilename))
                return true;

            return File.Exists(model.Program.PathFilename);
        }

        internal bool Delete()
        {
            if (string.IsNullOrEmpty(PathFilename))
                return true;
            try
            {
                File.Delete(PathFilename);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
