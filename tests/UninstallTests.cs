using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace preinstall.Tests
{
    // Each test runs the built preinstall.exe under Mono in a temporary folder with a registry of its own.
    public class UninstallTests
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Stub = File.ReadAllText(Root + "/stubs/LiveReception.exe");

        readonly string dir = Directory.CreateTempSubdirectory("preinstall").FullName;

        /// <summary>
        /// Mono keeps each registry key as a directory, so '/' in the path becomes '|' to keep a
        /// key one folder.
        /// </summary>
        void Key(string name) =>
            Directory.CreateDirectory(dir + "/reg/LocalMachine/software/classes/installer/assemblies/" + name.Replace('/', '|'));

        string Install(string folder)
        {
            // The folder ends with a separator, so GetDirectoryName returns the folder itself.
            Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
            File.WriteAllText(folder + "LiveReception.exe", "old");
            File.Copy(Root + "/stubs/LiveReception.exe", folder + "LiveReception.exe.bak");
            return folder;
        }

        (int, string) Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", Root + "/src/bin/Debug/net48/preinstall.exe " + string.Join(" ", args))
                { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.Environment["MONO_IOMAP"] = "all";
            // Each test gets its own empty registry.
            start.Environment["MONO_REGISTRY_PATH"] = dir + "/reg";
            using var process = Process.Start(start)!;
            // Output is read to the end before waiting, so a full pipe cannot stall the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void UninstallFromRegistryRestoresAndStartsTheBackup()
        {
            string client = Install(dir + "/client/");
            Key(client + "LiveReception.exe");
            // A key for a missing folder and one for another exe must not stop the restore.
            Key(dir + "/gone/LiveReception.exe");
            Key(client + "Other.exe");

            var (code, output) = Run("uninstall");

            Assert.Equal(0, code);
            Assert.Equal(Stub, File.ReadAllText(client + "LiveReception.exe"));
            Assert.False(File.Exists(client + "LiveReception.exe.bak"));
            Assert.Contains("LiveReception stand-in started in " + dir + "/client", output);
        }

        [Fact]
        public void WithoutTheKeyProgramFilesWinsOverProgramFilesX86()
        {
            Directory.CreateDirectory(dir + "/reg");
            // These names hold no '/' after dir, so on Unix Install writes files straight into dir
            // with the backslashes kept in their names.
            string x86 = Install(dir + @"/C:\Program Files (x86)\LandaZa\LiveReception\");
            string programFiles = Install(dir + @"/C:\Program Files\LandaZa\LiveReception\");

            // The restart is not checked: Mono starts C:\Program Files\… as /Program Files/…, so the run
            // ends in an exception after the swap.
            Run("uninstall");

            Assert.Equal(Stub, File.ReadAllText(programFiles + "LiveReception.exe"));
            Assert.False(File.Exists(programFiles + "LiveReception.exe.bak"));
            Assert.Equal("old", File.ReadAllText(x86 + "LiveReception.exe"));
            Assert.True(File.Exists(x86 + "LiveReception.exe.bak"));
        }

        [Fact]
        public void MistakesExitQuietlyAndTouchNothing()
        {
            string client = Install(dir + "/client/");
            Key(client + "LiveReception.exe");

            foreach (var args in new[] { new string[0], new[] { "uninstall", "uninstall" }, new[] { "install" } })
            {
                Assert.Equal((0, ""), Run(args));
                Assert.Equal("old", File.ReadAllText(client + "LiveReception.exe"));
            }

            // With only the backup left, uninstall must leave it in place.
            File.Delete(client + "LiveReception.exe");
            Assert.Equal((0, ""), Run("uninstall"));
            Assert.True(File.Exists(client + "LiveReception.exe.bak"));
        }
    }
}
