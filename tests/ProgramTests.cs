/*
 * Runs the uninstaller's entry point in-process and checks what it removes and what it leaves.
 * Each test gives the process a fresh temp folder as current directory, seeds registry keys or
 * files, and calls Run to execute the program with its console output captured. It then asserts
 * which items are gone and which remain.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace AXSecUninstall.Tests
{
    // One class, so that the tests, which share the registry, the console and the current
    // directory of the process, never run at once.
    public class ProgramTests
    {
        /// <summary>
        /// These are product keys the uninstaller is expected to delete, while OtherClsid is an
        /// unrelated neighbour that must survive.
        /// </summary>
        const string Clsid = @"CLSID\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}";
        const string Components = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\93472AE4452C39C4992F9705D851296C";
        /// <summary>
        /// Component sits one level below Components, so the test can check that only the leaf goes
        /// and its parent stays.
        /// </summary>
        const string Component = Components + @"\597FF4012A2D4014086B5C8A836BFF6E";
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string OtherClsid = @"CLSID\{00000000-0000-0000-0000-000000000001}";

        static ProgramTests()
        {
            // Mono reads this once per process, before the first registry access.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call yields a distinct,
            // empty folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        static string Run()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Loads the program assembly by name and calls its entry point with an empty
                // argument array, as if it were started with no command-line arguments. An
                // exception from the program reaches the caller wrapped in
                // TargetInvocationException.
                Assembly.Load("AXSecUninstall").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // The console is restored in finally, so a throwing run does not leave later tests
                // writing into a discarded StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static void Seed(RegistryKey branch, string key)
        {
            // The seeded key always gets a Sub child holding one value, so a Null assert on it
            // shows that the whole tree was removed.
            using (RegistryKey created = branch.CreateSubKey(key + @"\Sub"))
                created.SetValue("Name", "value");
        }

        static void Touch(params string[] files)
        {
            // The content is irrelevant, because the tests only check whether each file exists.
            foreach (string file in files)
                File.WriteAllText(file, "x");
        }

        [Fact]
        public void RemovesOnlyTheProductsRegistryKeys()
        {
            Environment.CurrentDirectory = NewFolder();
            Seed(Registry.ClassesRoot, "Telvovio.ActiveX.Security");
            Seed(Registry.ClassesRoot, Clsid);
            Seed(Registry.LocalMachine, @"SOFTWARE\Classes\" + Clsid);
            Seed(Registry.LocalMachine, Uninstall + "TelvovioAXSecurity");
            Seed(Registry.LocalMachine, Component);
            Seed(Registry.LocalMachine, Uninstall + "{104FF795-D2A2-4104-80B6-C5A838B6FFE6}");
            Seed(Registry.ClassesRoot, OtherClsid);

            string output = Run();

            Assert.Contains("TelvovioAXSecurity Uninstall Started.", output);
            Assert.Null(Registry.ClassesRoot.OpenSubKey("Telvovio.ActiveX.Security"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(Clsid));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + Clsid));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall + "TelvovioAXSecurity"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Component));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall + "{104FF795-D2A2-4104-80B6-C5A838B6FFE6}"));
            // The parent Components key must stay even though its Component child is deleted.
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(Components));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(OtherClsid + @"\Sub"));
            Assert.EndsWith("TelvovioAXSecurity Uninstall Done." + Environment.NewLine, output);

            // A second run on the already cleaned registry must report no exception and still
            // finish.
            string rerun = Run();

            Assert.DoesNotContain("exc:", rerun);
            Assert.EndsWith("TelvovioAXSecurity Uninstall Done." + Environment.NewLine, rerun);
        }

        [Fact]
        public void DeletesTheProductsFilesOn32BitLayout()
        {
            Environment.CurrentDirectory = NewFolder();
            // With a Windows folder present, the test expects the files under Windows to be
            // deleted and the WINNT copy to stay.
            Directory.CreateDirectory(@"C:\Windows\");
            Touch(@"C:\Program Files\Telvovio\Telvovio.General.dll", @"C:\Program Files\Telvovio\readme.txt",
                @"C:\Windows\Downloaded Program Files\dznets.dll", @"C:\Windows\Downloaded Program Files\TelvovioAxSecurity.inf",
                @"C:\WINNT\Downloaded Program Files\dznets.dll");

            Run();

            Assert.False(File.Exists(@"C:\Program Files\Telvovio\Telvovio.General.dll"));
            Assert.False(File.Exists(@"C:\Windows\Downloaded Program Files\dznets.dll"));
            Assert.False(File.Exists(@"C:\Windows\Downloaded Program Files\TelvovioAxSecurity.inf"));
            // Only the named product files are deleted, and other files in the product folder are
            // kept.
            Assert.True(File.Exists(@"C:\Program Files\Telvovio\readme.txt"));
            Assert.True(File.Exists(@"C:\WINNT\Downloaded Program Files\dznets.dll"));
        }

        [Fact]
        public void DeletesTheProductsFilesOn64BitLayout()
        {
            Environment.CurrentDirectory = NewFolder();
            // Here Program Files (x86) and WINNT exist, and the test expects the deletions to
            // happen under them.
            Directory.CreateDirectory(@"C:\Program Files (x86)\");
            Directory.CreateDirectory(@"C:\WINNT\");
            Touch(@"C:\Program Files (x86)\Telvovio\SecureBlackbox.dll", @"C:\Program Files\Telvovio\SecureBlackbox.dll",
                @"C:\WINNT\Downloaded Program Files\Ionic.Zip.dll", @"C:\WINNT\Downloaded Program Files\TelvovioAxSecurity.inf");

            Run();

            Assert.False(File.Exists(@"C:\Program Files (x86)\Telvovio\SecureBlackbox.dll"));
            Assert.False(File.Exists(@"C:\WINNT\Downloaded Program Files\Ionic.Zip.dll"));
            Assert.False(File.Exists(@"C:\WINNT\Downloaded Program Files\TelvovioAxSecurity.inf"));
            // The same file under plain Program Files is kept when the x86 folder exists.
            Assert.True(File.Exists(@"C:\Program Files\Telvovio\SecureBlackbox.dll"));
        }
    }
}
