/*
 * Checks how Installer.LaunchProgram starts the installed program: it decodes the Base64
 * parameters from Config and appends /FromUpdate. The program is a shell script that writes its
 * arguments to a file, so the test can read them back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    public class LaunchProgramTests : TempFolderTest
    {
        [Fact]
        public void LaunchStartsTheProgramWithTheDecodedArgumentsAndFromUpdate()
        {
            var destination = Dir("Program");
            var program = Path.Combine(destination, "RalnoDexCMS.exe");
            var arguments = Path.Combine(Root, "arguments.txt");
            // Stays running a moment, as the CMS does, for LaunchProgram's WaitForInputIdle.
            File.WriteAllText(program, $"#!/bin/sh\necho \"$@\" > '{arguments}'\nsleep 2\n");
            Process.Start("chmod", $"+x \"{program}\"").WaitForExit();
            Config.Instance.Destination = destination;
            // As LaunchUpdate.Launch encodes the CMS's command line.
            Config.Instance.ProgramToLaunchParametersEncoded = Convert.ToBase64String(Encoding.UTF8.GetBytes("/USER:AB /agency:\"00001234\" "));

            new Installer().LaunchProgram();

            // Polls up to 100 times, 50 ms apart, about five seconds, until the script has written
            // its arguments.
            for (int i = 0; i < 100 && !(File.Exists(arguments) && new FileInfo(arguments).Length > 0); i++)
            {
                Thread.Sleep(50);
            }
            // The quotes around 00001234 are gone because the shell removes them when it splits
            // the arguments.
            Assert.Equal("/USER:AB /agency:00001234 /FromUpdate\n", File.ReadAllText(arguments));
        }
    }
}
