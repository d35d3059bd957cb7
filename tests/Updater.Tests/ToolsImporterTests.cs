/*
 * Checks the import of older tools from a migration zip: bridge XML files are copied to the CMS
 * export folder under local app data, external tools go to app data, and each item is marked valid
 * or not by whether its program exists. Three bridges cover the cases: a present program, a
 * missing one and a file that is not XML.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Updater.Tests
{
    public class ToolsImporterTests : TempFolderTest
    {
        static string BridgeXml(string program) => $"<CMSBridge><Program><PathFilename>{program}</PathFilename></Program></CMSBridge>";

        [Fact]
        public void ImportKeepsReadableBridgesAndToolsAndMarksMissingPrograms()
        {
            var existing = Path.Combine(Root, "bridge.exe");
            File.WriteAllText(existing, "");
            // The path the importer reads; under MONO_IOMAP it lands in the current directory.
            var migration = @"c:\haw\migration\5xMigrationTools.zip";
            Directory.CreateDirectory(Path.GetDirectoryName(migration));
            File.Move(MakeZip("migration.zip",
                ("Export/Good.xml", BridgeXml(existing)),
                ("Export/Missing.xml", BridgeXml(Path.Combine(Root, "missing.exe"))),
                ("Export/Broken.xml", "not xml"),
                ("ExternalTools.xml", "<ExternalTools><Items><Item Name=\"Tool\" Type=\"Program\" Command=\"/missing/tool.exe\" /></Items></ExternalTools>")), migration);
            var importer = new VELDATOToolsImporter();

            importer.Import();

            var export = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoDex", "CMS", "Export");
            // Broken.xml is kept out of the export folder, while Missing.xml is copied though its
            // program is absent.
            Assert.Equal(new[] { "Good.xml", "Missing.xml" }, Directory.GetFiles(export).Select(Path.GetFileName).OrderBy(i => i));
            Assert.Equal(new[] { "Good.xml" }, importer.Bridges.Where(i => i.Valid).Select(i => Path.GetFileName(i.PathFilename)));
            Assert.True(importer.Bridges.Single(i => i.PathFilename.EndsWith("Broken.xml")).ErrorLoading);
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalnoDex", "CMS", "ExternalTools.xml")));
            // The one tool points at a path that does not exist, so it is invalid.
            Assert.False(importer.ExternalTools.Items.Single().Valid);
        }
    }
}
