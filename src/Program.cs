using System;
using System.IO;


namespace preinstall
{
    /// <summary>
    /// Uninstall helper: locates the installed client folder, stops its processes, then swaps
    /// LiveReception.exe.bak back in as LiveReception.exe and restarts it.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Exactly one argument is required; any other count exits with code 0, and an argument
            // other than "uninstall" does nothing.
            if (args.Length != 1)
            {
                System.Environment.Exit(0);            
            }                      
             
            string what = args[0];
            
            if (what == "uninstall")
            {
                string oldPath = "";
                Microsoft.Win32.RegistryKey RK = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Classes\\Installer\\Assemblies");

                if (RK == null)
                {
                    // Without the registry key, a Program Files install wins over a Program Files
                    // (x86) one when both exist.
                    if (File.Exists("C:\\Program Files (x86)\\LandaZa\\LiveReception\\LiveReception.exe"))
                    {
                        oldPath = "C:\\Program Files (x86)\\LandaZa\\LiveReception";
                    }

                    if (File.Exists("C:\\Program Files\\LandaZa\\LiveReception\\LiveReception.exe"))
                    {
                        oldPath = "C:\\Program Files\\LandaZa\\LiveReception";
                    }
                }
                else
                {
                    string[] aSubKeyNames = RK.GetSubKeyNames();
                    foreach (string KeyName in aSubKeyNames)
                    {
                        if (KeyName.IndexOf("LiveReception.exe") != -1)
                        {
                            int index = KeyName.IndexOf("LiveReception.exe");
                            // Keeps the text before the separator preceding the file name and
                            // turns '|' into '\'; e.g. "C:|A|B|LiveReception.exe" gives "C:\A\B".
                            // A name starting with the file name makes index - 1 negative and
                            // Substring throws.
                            string temp = KeyName.Substring(0, index - 1);
                            temp = temp.Replace('|', '\\');

                            if (File.Exists(temp + "\\LiveReception.exe"))
                            {
                                // The last matching subkey whose folder still holds the executable
                                // wins.
                                oldPath = temp;
                            }

                        }
                    }
                }

                // When no folder was found, oldPath is empty and this checks "\LiveReception.exe"
                // on the current drive's root. Without a backup to put back, nothing is touched.
                if (File.Exists(oldPath + "\\LiveReception.exe") && File.Exists(oldPath + "\\LiveReception.exe.bak"))
                {
                    Console.Write("卸载中，请不要关闭该窗口…\n");

                    
                    System.Diagnostics.Process[] ps = System.Diagnostics.Process.GetProcesses();

                    foreach (System.Diagnostics.Process p in ps)
                    {
                        // Case-insensitive substring match, so any process whose name contains
                        // LiveReception is killed.
                        if (p.ProcessName.ToUpper().IndexOf("LIVERECEPTION") != -1)
                        {
                            Console.Write("结束商务通进程 " + p.ProcessName + "\n");
                            for (int i = 0; i < p.Threads.Count; i++)
                            {
                                p.Threads[i].Dispose();
                            }
                            p.Kill();
                            
                        }
                    }

                    System.Threading.Thread.Sleep(2000); 
                    // Ten delete attempts a second apart give a killed process time to release the
                    // file; if it is still there after them, the uninstall fails and the .bak stays.
                    for (int i = 10; i > 0; i--)
                    {
                        try
                        {
                            File.Delete(oldPath + "\\LiveReception.exe");
                        }
                        catch (Exception)
                        {

                        }
                        System.Threading.Thread.Sleep(1000);
                    }

                    if (File.Exists(oldPath + "\\LiveReception.exe"))
                    {
                        Console.Write("卸载失败，无法删除 " + oldPath + "\\LiveReception.exe\n");
                        System.Environment.Exit(1);
                    }

                    File.Move(oldPath + "\\LiveReception.exe.bak", oldPath + "\\LiveReception.exe");
                    System.Diagnostics.Process.Start(oldPath + "\\LiveReception.exe");

                }
            }


        }
    }
}
