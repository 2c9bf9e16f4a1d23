/*
 * Removes an ActiveX security component's registry entries and files, run as a console program.
 * Main walks a fixed list of registry keys, then hands each pair of product codes to
 * DeleteRegistryForGuids for the Windows Installer keys, then hands the install folder and the
 * Downloaded Program Files folder to DeleteAllDll. Every removal goes through DeleteRegistryKey or
 * DeleteFile, which skip what is absent and log and swallow failures, so one failed step never
 * stops later ones. Log echoes each step to the trace listeners and the console.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

namespace AXSecUninstall
{
    /// <summary>
    /// Holds no state: every member but Is64bitOS is static, and Is64bitOS reads the environment
    /// each time it is called.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Runs all steps in a fixed sequence and ignores args; no step returns anything that
        /// changes what later steps do, so reordering them does not change which items get removed.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Title = "TelvovioAXSecurity Uninstall";

            // Uninstall over clsid (combo)
            Log("TelvovioAXSecurity Uninstall Started.");
            DeleteRegistryKey(Registry.ClassesRoot, "Telvovio.ActiveX.Security");
            // ClassesRoot is the merged view of the machine and user Classes keys, so the same
            // CLSID is tried through both paths; once one path removes it, the other finds it
            // absent and skips it.
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\CLSID\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}");
            DeleteRegistryKey(Registry.ClassesRoot, @"CLSID\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}");
            DeleteRegistryKey(Registry.ClassesRoot, @"Installer\UpgradeCodes\708DBA8B428CC9A4CA49F764A84A375D");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\UpgradeCodes\708DBA8B428CC9A4CA49F764A84A375D");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\708DBA8B428CC9A4CA49F764A84A375D");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TelvovioAXSecurity");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\Code Store Database\Distribution Units\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}");
            // CurrentUser entries are removed only for the account running the uninstaller; other
            // users' hives are not visited.
            DeleteRegistryKey(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Exts\Stats\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}");

            //+therest
            DeleteRegistryKey(Registry.ClassesRoot, @"Wow6432Node\CLSID\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}");
            // Wow6432Node names the 32-bit registry view on 64-bit Windows explicitly; where that
            // node does not exist these keys are simply absent and skipped.
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Wow6432Node\CLSID\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Classes\CLSID\{BC9B791F-CE75-4DD2-81FD-58CD28FECCAF}");
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{708DBA8B428CC9A4CA49F764A84A375D}");
            
            //components
            DeleteRegistryForGuids("597FF4012A2D4014086B5C8A836BFF6E", "104FF795-D2A2-4104-80B6-C5A838B6FFE6");
            // The product list is hard-coded; nothing is discovered from the registry, so covering
            // another product means adding another call here.
            DeleteRegistryForGuids("588B0AECFB4E8C64999BB290199E9CF9", "CEA0B885-E4BF-46C8-99B9-2B0991E9C99F");
            DeleteRegistryForGuids("4123570D3C24DE843ADA806F9FDA650B", "D0753214-42C3-48ED-A3AD-08F6F9AD56B0");
            DeleteRegistryForGuids("117C6870698AB984293CC6D0A30591B3", "0786C711-A896-489B-92C3-6C0D3A50193B");
            DeleteRegistryForGuids("043A025FB7FBBDB4D90C109AC781465D", "F520A340-BF7B-4BDB-9DC0-01A97C1864D5");
            DeleteRegistryForGuids("5BA9EAC4C8A3B0E4C895E7CD0233DDD7", "4CAE9AB5-3A8C-4E0B-8C59-7EDC2033DD7D");
            DeleteRegistryForGuids("D94D8B0067DB2AF4AB01513B6BD34846", "00B8D49D-BD76-4FA2-BA10-15B3B63D8464");
            DeleteRegistryForGuids("5C655DEB079D92E49B41E82896CC7307", "BED556C5-D970-4E29-B914-8E8269CC3770");
            DeleteRegistryForGuids("207062B71F0A70743B144FDEA9C5603E", "7B260702-A0F1-4707-B341-F4ED9A5C06E3");
            DeleteRegistryForGuids("FFE81100B6CD95740B3F4F35FB019197", "00118EFF-DC6B-4759-B0F3-F453BF101979");
            DeleteRegistryForGuids("E6B149990EF15134985CB5E24DAAF05D", "99941B6E-1FE0-4315-89C5-5B2ED4AA0FD5");
            DeleteRegistryForGuids("036DE2131CA4BA54FB1FC662A1117FB7", "312ED630-4AC1-45AB-BFF1-6C261A11F77B");
            DeleteRegistryForGuids("6C8810CB7FE4D474BACB23390065BC09", "BC0188C6-4EF7-474D-ABBC-32930056CB90");
            DeleteRegistryForGuids("9D60A33189B03F34B892CE6FFCBA3012", "133A06D9-0B98-43F3-8B29-ECF6CFAB0321");
            DeleteRegistryForGuids("F437D7BCA92E0464B936D43D78888BC9", "CB7D734F-E29A-4640-9B63-4DD38788B89C");
            DeleteRegistryForGuids("9524FBB7538CBA745871318653889221", "7BBF4259-C835-47AB-8517-136835882912");
            DeleteRegistryForGuids("DF28C9EBF8E9433418B5A7936FE687CD", "BE9C82FD-9E8F-4334-815B-7A39F66E78DC");
            DeleteRegistryForGuids("4750C55D1B1560748AFB264A1080685B", "D55C0574-51B1-4706-A8BF-62A4010886B5");

            //Files
            if (Directory.Exists(@"C:\Program Files (x86)\"))
            {
                // Only one Program Files folder is cleaned: when the x86 folder exists the files
                // are removed there, and the plain Program Files path is not visited.
                DeleteAllDll(@"C:\Program Files (x86)\Telvovio\");
            }
            else
            {
                DeleteAllDll(@"C:\Program Files\Telvovio\");
            }
            // The Windows folder is looked up under its usual name and then under WINNT; only the
            // first one found is cleaned, and if neither exists no file outside Program Files is
            // touched.
            if (Directory.Exists(@"C:\Windows\"))
            {
                DeleteAllDll(@"C:\Windows\Downloaded Program Files\");
                // The .inf file is deleted on its own because the fixed list in DeleteAllDll does
                // not include it.
                DeleteFile(@"C:\Windows\Downloaded Program Files\TelvovioAxSecurity.inf");
            }
            else if (Directory.Exists(@"C:\WINNT\"))
            {
                DeleteAllDll(@"C:\WINNT\Downloaded Program Files\");
                DeleteFile(@"C:\WINNT\Downloaded Program Files\TelvovioAxSecurity.inf");
            }
            Log("TelvovioAXSecurity Uninstall Done.");
        }

        /// <summary>
        /// Takes one product's two codes: packedGuid in the packed 32-character form used under the
        /// Installer keys, guid in the braced GUID form used under the Uninstall key. Both must
        /// describe the same product, since guid only appears in the Uninstall path.
        /// </summary>
        private static void DeleteRegistryForGuids(string packedGuid, string guid)
        {
            // Absent keys are skipped inside DeleteRegistryKey, so the full set of paths is tried
            // for every pair even when only some of them exist.
            DeleteRegistryKey(Registry.ClassesRoot, @"Installer\Features\" + packedGuid);
            DeleteRegistryKey(Registry.ClassesRoot, @"Installer\Products\" + packedGuid);
            DeleteRegistryKey(Registry.ClassesRoot, @"Installer\UpgradeCodes\" + packedGuid);
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Features\" + packedGuid);
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Classes\Installer\Products\" + packedGuid);
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{" + guid + "}");
            // This path nests packedGuid under one fixed component key and the next line uses it
            // directly under Components; both are tried, and whichever is absent is skipped.
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\93472AE4452C39C4992F9705D851296C\" + packedGuid);
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\" + packedGuid);
            // S-1-5-18 is the LocalSystem SID, so only UserData under that account is cleared;
            // UserData under other user SIDs is left as it is.
            DeleteRegistryKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + packedGuid);
        }

        /// <summary>
        /// Smaže reg key
        /// </summary>
        /// <param name="regBranch">Klíč v registrech</param>
        /// <param name="key">Konkrétní reg klíč projektu</param>
        private static void DeleteRegistryKey(RegistryKey regBranch, string key)
        {
            // The path is logged before the existence check, so the log lists every key tried, not
            // only those removed; a failed delete adds a second line.
            Log("AXSecUninstall.DeleteRegistryKey reg: " + key);
            // OpenSubKey with one argument opens read-only and returns null for a missing key,
            // which lets absent keys pass silently instead of reaching DeleteSubKeyTree, which
            // throws for a missing key.
            RegistryKey registryKey = regBranch.OpenSubKey(key);
            if (registryKey != null)
            {
                registryKey.Close();
                try
                {
                    // Removes the key with all its subkeys and values; failures such as missing
                    // permission are logged and swallowed, and the caller moves on to the next
                    // key.
                    regBranch.DeleteSubKeyTree(key);
                }
                catch (Exception ex)
                {
                    Log("AXSecUninstall.DeleteRegistryKey exc: " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Smaže konkrétní soubor
        /// </summary>
        /// <param name="filePath">Cesta k DLL souboru</param>
        private static void DeleteFile(string filePath)
        {
            // Every path is logged whether or not the file exists; a missing file is skipped, and
            // a locked or protected one makes File.Delete throw, which is logged and ignored.
            Log("AXSecUninstall.DeleteFile file: " + filePath);
            if (File.Exists(filePath))
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception exc)
                {
                    Log("AXSecUninstall.DeleteFile exc: " + exc.Message);
                }
        }

        /// <summary>
        /// Smaže nejen balíček kterého je součástí ale i všechny závislosti
        /// </summary>
        /// <param name="FolderPath">Cesta vii x86 nebo x64</param>
        private static void DeleteAllDll(string FolderPath)
        {
            // FolderPath must end with a backslash, because names are appended without a
            // separator; "C:\Program Files\Telvovio" would give "C:\Program
            // Files\TelvovioTelvovio.General.dll".
            DeleteFile(FolderPath + "Telvovio.General.dll");
            // Files are removed one name at a time from this fixed list; any other file stays, and
            // the folder itself is never removed, even when it ends up empty.
            DeleteFile(FolderPath + "Telvovio.Security.Service.dll");
            DeleteFile(FolderPath + "SecureBlackbox.dll");
            DeleteFile(FolderPath + "SecureBlackbox.HTTP.dll");
            DeleteFile(FolderPath + "SecureBlackbox.Charsets.dll");
            DeleteFile(FolderPath + "SecureBlackbox.PDF.dll");
            DeleteFile(FolderPath + "SecureBlackbox.PGP.dll");
            DeleteFile(FolderPath + "SecureBlackbox.SSLClient.dll");
            DeleteFile(FolderPath + "SecureBlackbox.SSLCommon.dll");
            DeleteFile(FolderPath + "SecureBlackbox.XML.dll");
            DeleteFile(FolderPath + "Telvovio.ActiveX.Security.dll");
            DeleteFile(FolderPath + "SecureBlackbox.HTTPCommon.dll");
            DeleteFile(FolderPath + "SecureBlackbox.LDAP.dll");
            DeleteFile(FolderPath + "SecureBlackbox.PKI.dll");
            DeleteFile(FolderPath + "SecureBlackbox.PKIPDF.dll");
            DeleteFile(FolderPath + "FreeSerif.ctg");
            DeleteFile(FolderPath + "FreeSerif.ttf");
            DeleteFile(FolderPath + "FreeSerif.ufm");
            DeleteFile(FolderPath + "FreeSerif.w");
            DeleteFile(FolderPath + "Ionic.Zip.dll");
            DeleteFile(FolderPath + "SecureBlackbox.XMLSecurity.dll");
            DeleteFile(FolderPath + "dznets.dll");
            DeleteFile(FolderPath + "Telvovio.Support.Security.dll");
        }

        /// <summary>
        /// Při debugu zpráva vyjede v okýnku Output a běžně v okně konzole
        /// </summary>
        /// <param name="log">Text do logu</param>
        private static void Log(string log)
        {
            // Nothing is written to a file, so the record of a run lasts only as long as the
            // console window or an attached listener.
            Trace.WriteLine(log);
            Console.WriteLine(log);
        }

        public bool Is64bitOS
        {
            get
            {
                // ProgramFiles(x86) is defined only on 64-bit Windows, so a non-null value yields
                // true; this reports the operating system, not whether the process runs as 32- or
                // 64-bit.
                return (Environment.GetEnvironmentVariable("ProgramFiles(x86)") != null);
            }
        }
    }
}
