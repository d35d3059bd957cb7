/*
 * Tests the package list logic: which required packages differ from the installed ones and fit
 * this machine, and loading and saving a list file. GetDifferenceCount must agree with the number
 * of packages ForEachDifference visits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Updater.Tests
{
    public class UpdatePackagesTests : TempFolderTest
    {
        static UpdatePackage Package(string id, string version, string osBit = null, string skipIf = null) =>
            new UpdatePackage { Id = id, Version = version, OSBit = osBit, SkipIf = skipIf };

        [Fact]
        public void DifferencesAreMissingOrOtherVersionPackagesThatFitTheMachine()
        {
            // otherBit names the word size this OS does not have, so that package never fits.
            var otherBit = Environment.Is64BitOperatingSystem ? "32" : "64";
            var required = new UpdatePackages
            {
                Packages = { Package("missing", "1"), Package("older", "2"), Package("same", "1"), Package("otherBit", "1", otherBit), Package("arm", "1", skipIf: "IsArm") },
            };
            var installed = new UpdatePackages { Packages = { Package("older", "1"), Package("same", "1") } };
            var isArm = RuntimeInformation.ProcessArchitecture == Architecture.Arm || RuntimeInformation.ProcessArchitecture == Architecture.Arm64;

            var acted = new List<string>();
            UpdatePackages.ForEachDifference(required, installed, package => acted.Add(package.Id));

            // missing is absent and older has another version; same matches, otherBit is filtered
            // by OSBit, and arm is skipped only in an ARM process.
            Assert.Equal(isArm ? new[] { "missing", "older" } : new[] { "missing", "older", "arm" }, acted);
            Assert.Equal(acted.Count, UpdatePackages.GetDifferenceCount(required, installed));
        }

        [Fact]
        public void AbsentFileLoadsEmptyAndSavesBackWithOneEntryPerId()
        {
            var path = Path.Combine(Root, "installed.packages");

            var packages = UpdatePackages.Load(path);
            Assert.Empty(packages.Packages);
            var first = Package("Runtime", "1");
            first.LocalFilename = "download.tmp";
            packages.Update(first);
            packages.Update(Package("Runtime", "2"));
            packages.Save();

            var saved = Assert.Single(UpdatePackages.Load(path).Packages);
            Assert.Equal("2", saved.Version);
            // The second Update replaced the first entry by Id, so version 2 and its null
            // LocalFilename are what load back.
            Assert.Null(saved.LocalFilename);
        }
    }
}
