/*
 * Removes an installed Windows application and its traces: running processes, per-user settings
 * folder, Run registry values, shortcuts, scheduled task, firewall rule, the MSI installation
 * itself and its Program Files folders. Main runs these steps in a fixed order and prints a
 * percentage before each one. Several steps do not act directly but write shell commands to a
 * hidden cmd.exe whose standard input is held in streamWriter, so InitializeCommandPrompt must run
 * before any of them. The shell's output lines are gathered into processOutput on a background
 * callback. Most registry and file steps catch their own exceptions and print a message, so a
 * failure there does not stop the later steps.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Uninstaller
{
    class Program
    {
        #region Variables

        /// <summary>
        /// UygulamaAdi serves as the process name, the Run value name, the shortcut file name, the
        /// DisplayName search text and the Program Files folder name; KonfigAdi names only the
        /// LocalApplicationData folder.
        /// </summary>
        const string UygulamaAdi = "Kolay Asistan";
        const string KonfigAdi = "KolayAsistan";
        /// <summary>
        /// Each line from the shell is appended with a trailing "\n" by OutputDataReceived.
        /// </summary>
        static string processOutput { get; set; }
        public static Process process { get; set; }

        /// <summary>
        /// Stays null until InitializeCommandPrompt assigns the shell's standard input.
        /// </summary>
        static StreamWriter streamWriter { get; set; }

        #endregion Variables

        #region Main

        static void Main(string[] args)
        {
            Console.WriteLine("% 10  ---- Kolay Asistan temizleme işlemi başlatılıyor......");
            InitializeCommandPrompt();

            Console.WriteLine("% 20  ---- Uygulama kapatılıyor......");
            // Every process whose name equals UygulamaAdi is killed and awaited before any
            // settings or files are touched.
            Utility.UygulamaKapat(UygulamaAdi);

            Console.WriteLine("% 30  ---- Kullanıcı ayarları siliniyor......");
            KullanciAyarlariniSil();

            Console.WriteLine("% 40  ---- Regedit ayarları siliniyor......");
            RegeditAyarlarniSil();

            Console.WriteLine("% 50  ---- Otomatik başlatma ayarları siliniyor......");
            OtomatikBaslatmaAyarlariniSil();

            Console.WriteLine("% 64  ---- Güvenlik duvarı ayarları......");
            FirewallAyarlariniSil();

            Console.WriteLine("% 79  ---- Uygulama kaldırılıyor......");
            UygulamayiKaldir();

            Console.WriteLine("% 95  ---- Uygulama klasörleri siliniyor......");
            UygulamaKlasorunuSil();

            Console.WriteLine();
            Console.WriteLine("% 100  ---- UYGULAMA KALDIRILDI......");
            Console.WriteLine();
            Console.WriteLine("Uygulamadan çıkmak için herhangi bir tuşa basınız...");
            Console.ReadLine();

            // Exits with code 0 whatever the individual steps reported.
            Environment.Exit(0);
        }

        #endregion Main

        #region Main Extension

        static void InitializeCommandPrompt()
        {
            process = new Process();
            process.StartInfo = new ProcessStartInfo();
            process.StartInfo.FileName = "cmd.exe";
            // Redirecting standard input and output requires UseShellExecute to be false.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;

            process.OutputDataReceived += OutputDataReceived;

            process.Start();
            streamWriter = process.StandardInput;
            // Starts asynchronous reading, which raises OutputDataReceived once per line the shell
            // writes.
            process.BeginOutputReadLine();
        }

        /// <summary>
        /// Runs the action and prints any exception instead of letting it propagate.
        /// </summary>
        static void RunExceptionSave(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        static void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data value marks the end of the output stream, so nothing is appended for it.
            if (e.Data == null)
                return;

            processOutput += string.Format("{0}\n", e.Data);
        }

        static void KullanciAyarlariniSil()
        {
            var pathUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), KonfigAdi);
            // rd /s /q deletes the whole tree without a prompt; the quotes keep paths with spaces
            // intact. The shell runs it asynchronously, so this method returns as soon as the line
            // is written.
            streamWriter.WriteLine(string.Format("rd /s \"{0}\" /q", pathUser));
        }

        static void RegeditAyarlarniSil()
        {
            // Each Run value is removed twice: once by a REG DELETE command sent to the shell (/F
            // skips the prompt) and once directly through the registry API.
            streamWriter.WriteLine(@"REG DELETE ""HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run"" /v ""Kolay Asistan"" /F");

            try
            {
                // OpenSubKey returns null when the key is missing; the resulting
                // NullReferenceException lands in the catch below.
                RegistryKey regeditForLocalMachine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RegistryKeyPermissionCheck.ReadWriteSubTree);

                var isContainRegedit = regeditForLocalMachine.GetValueNames().Contains(UygulamaAdi);
                // Checking the name list first matters because DeleteValue with true throws when
                // the value is absent.
                if (isContainRegedit)
                    regeditForLocalMachine.DeleteValue(UygulamaAdi, true);
            }
            catch (Exception)
            { Console.WriteLine("RegeditAyarlarniSil-1 işlemi yapılamadı"); }

            streamWriter.WriteLine(@"REG DELETE ""HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run"" /v ""Kolay Asistan"" /F");

            try
            {
                RegistryKey regeditForCurrentUser = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RegistryKeyPermissionCheck.ReadWriteSubTree);
                var isContainRegedit = regeditForCurrentUser.GetValueNames().Contains(UygulamaAdi);
                if (isContainRegedit)
                    regeditForCurrentUser.DeleteValue(UygulamaAdi, true);
            }
            catch (Exception)
            { Console.WriteLine("RegeditAyarlarniSil-2 işlemi yapılamadı"); }
        }

        static void OtomatikBaslatmaAyarlariniSil()
        {
            try
            {
                // The three shortcut locations (all users' desktop, all users' startup, current
                // user's desktop) each sit in their own try, so one failure does not skip the
                // others.
                var pathCommon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), UygulamaAdi + ".lnk");
                if (File.Exists(pathCommon))
                    File.Delete(pathCommon);
            }
            catch (Exception)
            { Console.WriteLine("pathCommon kısayolu işlemi yapılamadı"); }

            try
            {
                var pathStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), UygulamaAdi + ".lnk");
                if (File.Exists(pathStartup))
                    File.Delete(pathStartup);
            }
            catch (Exception)
            { Console.WriteLine("pathStartup kısayolu işlemi yapılamadı"); }

            try
            {
                var pathDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), UygulamaAdi + ".lnk");
                if (File.Exists(pathDesktop))
                    File.Delete(pathDesktop);
            }
            catch (Exception)
            { Console.WriteLine("pathDesktop kısayolu işlemi yapılamadı"); }

            // /f deletes the task without asking for confirmation.
            try
            {
                // Zamanlanmış görev silme komutu
                streamWriter.WriteLine("schtasks /delete /tn \"Kolay Asistan\" /f");
            }
            catch (Exception)
            { Console.WriteLine("schtasks kısayolu işlemi yapılamadı"); }
        }

        static void FirewallAyarlariniSil()
        {
            // netsh removes every firewall rule carrying this exact name.
            streamWriter.WriteLine("netsh.exe advfirewall firewall delete rule name=\"Kolay Asistan\"");
        }

        /// <summary>
        /// Scans the machine-wide Uninstall subkeys, matches the first DisplayName that contains
        /// UygulamaAdi ignoring case, and runs MsiExec on it. Returns true only when an uninstall
        /// was started and finished.
        /// </summary>
        static bool UygulamayiKaldir()
        {
            try
            {
                // HKEY_LOCAL_MACHINE i kontrol et
                RegistryKey search = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                Process prs = new Process();
                foreach (string keyName in search.GetSubKeyNames())
                {
                    RegistryKey subkey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + keyName);
                    // Convert.ToString turns a missing value (null) into an empty string, so
                    // subkeys without these values are simply not matched.
                    string displayName = Convert.ToString(subkey.GetValue("DisplayName"));
                    string uninstall = Convert.ToString(subkey.GetValue("UninstallString"));
                    subkey.Close();
                    if (displayName.ToLower().Contains(UygulamaAdi.ToLower()))
                    {
                        // Keeps the text from the first "{" to the end; for an UninstallString of
                        // "MsiExec.exe /I{X}" this gives "{X}", producing arguments " /x {X} /Qn".
                        // Without any "{", IndexOf returns -1, Substring throws and the method
                        // returns false.
                        var guids = uninstall.Substring(uninstall.IndexOf("{"));
                        prs.StartInfo.FileName = "MsiExec.exe";
                        // /x requests removal and /Qn runs it with no user interface.
                        prs.StartInfo.Arguments = @" /x " + guids + " /Qn";
                        // The uninstall is awaited, so the folder deletion that follows in Main
                        // does not run while MsiExec is still removing files.
                        prs.Start();
                        prs.WaitForExit();
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                Console.WriteLine("UygulamayiKaldir işlemi yapılamadı");
                return false;
            }
        }

        static void UygulamaKlasorunuSil()
        {
            try
            {
                var pathProgramFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), UygulamaAdi);
                // Removes the folder under both the native and the 32-bit Program Files locations
                // through the shell.
                streamWriter.WriteLine(string.Format("rd /s \"{0}\" /q", pathProgramFiles));
            }
            catch (Exception)
            { Console.WriteLine("pathProgramFiles işlemi yapılamadı"); }

            try
            {
                var pathProgramFilesX86 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), UygulamaAdi);
                streamWriter.WriteLine(string.Format("rd /s \"{0}\" /q", pathProgramFilesX86));
            }
            catch (Exception)
            { Console.WriteLine("pathProgramFilesX86 işlemi yapılamadı"); }
        }

        #endregion Main Extension
    }

    #region Utility

    public static class Utility
    {
        public static void UygulamaKapat(string processAdi)
        {
            // GetProcessesByName matches the process name without the ".exe" extension.
            var procs = Process.GetProcessesByName(processAdi);
            foreach (var proc in procs)
            {
                proc.Kill();
                // Waiting after Kill ensures each process has actually ended before the next step
                // runs.
                proc.WaitForExit();
            }
        }
    }

    #endregion Utility
}
