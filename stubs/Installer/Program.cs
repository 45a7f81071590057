// Stand-in for an app's silent installer (stubs/Installer), not a real installer.
// Run with /S it makes a folder for the app and registers it under the machine's Uninstall key,
// the app being named after this file: AppDownload saves it as appName + versionNo + type.
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;

namespace Installer
{
    class Program
    {
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/S") < 0)
            {
                Console.WriteLine("用法: Installer.exe /S");
                return 1;
            }
            string name = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", name);
            Directory.CreateDirectory(dir);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                key.SetValue("InstallLocation", dir);
            }
            Console.WriteLine("已安装==>" + name + " " + dir);
            return 0;
        }
    }
}
