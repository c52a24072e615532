/*
 * Runs the built CopyResources program as a separate dotnet process against throwaway folder
 * trees, then checks which package files end up under its app data Resources folder. Each test
 * builds fake Main_<version> packages with Package, calls Run, and inspects the result through
 * Read and the path properties.
 */
using System.Diagnostics;

namespace CopyResources.Tests
{
    // Each test lays out <tmp>/install/Main_<version> folders and starts the built program from
    // <tmp>/install/Main_4.26, as the installer does, with its app data under <tmp>/data.
    public class MigrationTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own unique temp folder,
        /// which Dispose deletes recursively.
        /// </summary>
        readonly string tmp = Directory.CreateTempSubdirectory().FullName;
        string Install => Path.Combine(tmp, "install");
        string Data => Path.Combine(tmp, "data");
        string Resources => Path.Combine(Data, @"Velsatec\EasiNote5", "Resources");
        string Activity => Path.Combine(Resources, "Activity");

        public void Dispose() => Directory.Delete(tmp, true);

        /// <summary>
        /// Every file holds the version string, so the assertions can tell which package was
        /// copied.
        /// </summary>
        void Package(string version, string packageName = @"Main\.packages")
        {
            string package = Path.Combine(Install, "Main_" + version, packageName);
            Directory.CreateDirectory(Path.Combine(package, "Activities", "sub"));
            Directory.CreateDirectory(Path.Combine(package, "Ban"));
            File.WriteAllText(Path.Combine(package, "Activities", version + ".txt"), version);
            File.WriteAllText(Path.Combine(package, "Activities", "sub", "nested.txt"), version);
            File.WriteAllText(Path.Combine(package, "Ban", "skin.txt"), version);
        }

        int Run()
        {
            string bin = Path.Combine(Install, "Main_4.26");
            Directory.CreateDirectory(bin);
            // ApplicationData is only used when the folder exists.
            Directory.CreateDirectory(Data);
            foreach (string file in new[] { "CopyResources.dll", "CopyResources.runtimeconfig.json", "CopyResources.deps.json", "System.Management.dll", "System.CodeDom.dll" })
            {
                // The program and its dependencies are taken from the test's own output folder.
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(bin, file));
            }
            var start = new ProcessStartInfo("dotnet", Path.Combine(bin, "CopyResources.dll")) { WorkingDirectory = tmp };
            // On Unix, .NET resolves SpecialFolder.ApplicationData from XDG_CONFIG_HOME, which
            // sends the program's output under Data.
            start.Environment["XDG_CONFIG_HOME"] = Data;
            using Process process = Process.Start(start)!;
            process.WaitForExit();
            return process.ExitCode;
        }

        string Read(params string[] path) => File.ReadAllText(Path.Combine(path));

        [Fact]
        public void CopiesActivitiesAndSkinOfTheLargestOtherVersion()
        {
            Package("4.3");
            Package("4.25");

            Run();

            // 4.25 is picked over 4.3 because the versions compare as numbers (25 > 3); plain
            // string order would pick 4.3.
            Assert.Equal("4.25", Read(Activity, "4.25.txt"));
            Assert.Equal("4.25", Read(Activity, "sub", "nested.txt"));
            Assert.False(File.Exists(Path.Combine(Activity, "4.3.txt")));
            Assert.Equal("4.25", Read(Resources, @"Theme\Ban", "skin.txt"));
        }

        [Fact]
        public void UsesThePackegesSpellingWhenPackagesIsAbsent()
        {
            Package("4.25", @"Main\.packeges");

            Run();

            Assert.Equal("4.25", Read(Activity, "4.25.txt"));
        }

        [Fact]
        public void LeavesAnExistingActivityFolderAlone()
        {
            Package("4.25");
            // Only mine.txt may remain in Activity, yet the skin is still copied, so the program
            // decides the two copies separately.
            Directory.CreateDirectory(Activity);
            File.WriteAllText(Path.Combine(Activity, "mine.txt"), "mine");

            Run();

            Assert.Equal(new[] { Path.Combine(Activity, "mine.txt") }, Directory.GetFileSystemEntries(Activity));
            Assert.Equal("4.25", Read(Resources, @"Theme\Ban", "skin.txt"));
        }

        [Fact]
        public void CopiesNothingWithoutAnotherVersion()
        {
            // "old" is not a version number, so there is nothing to copy; the program must still
            // exit with 0 and write nothing under Data.
            Package("old");

            Assert.Equal(0, Run());
            Assert.Empty(Directory.GetFileSystemEntries(Data));
        }
    }
}
