/*
 * Builds per-agency, per-environment folder paths under the configured local application data
 * folder, and creates them on disk. Get combines a root built from Config with any extra segments.
 * Each property calls Get on every read, so it reflects the current Config values.
 */
using System;
using System.IO;
using System.Linq;

namespace Updater
{
    class AgencyFolder
    {
        static Config Config
        {
            get
            {
                return Updater.Config.Instance;
            }
        }

        public static string Get(params string[] filenames)
        {
            var environmentInfo = Constants.GetEnvironment();

            // When the environment's short name is empty, as it is for Production, TrimEnd removes
            // the leftover dash, so the folder is named after the agency id alone.
            var root = Path.Combine(Config.LocalAppData, "RalnoDex", $"{Config.AgencyId:00000000}-{environmentInfo.ShortName}".TrimEnd('-'));
            // Puts the root ahead of the caller's segments, so Get("Cache", "Images") gives
            // root\Cache\Images.
            return Path.Combine(new[] { root }.Concat(filenames).ToArray());
        }


        public static string Haw
        {
            get
            {
                return Get("Cache");
            }
        }

        public static string Client
        {
            get
            {
                return Get("Client");
            }
        }
        public static string Images
        {
            get
            {
                return Get("Cache", "Images");
            }
        }

        public static string DefaultInbox
        {
            get
            {
                return @"C:\Haw\inbox";
            }
        }
        public static string Rater
        {
            get
            {
                return Get("Transfer");
            }
        }

        public static void CreateDirectories()
        {
            Directory.CreateDirectory(Client);
            // CreateDirectory returns the folder's info even when it already exists, so the Hidden
            // flag is set again on every run.
            var haw = Directory.CreateDirectory(Haw);
            // Only the Cache folder is hidden. Images sits inside it but gets no attributes of its
            // own.
            haw.Attributes |= FileAttributes.Hidden;
            Directory.CreateDirectory(Images);
            Directory.CreateDirectory(Rater);
        }
    }
}
