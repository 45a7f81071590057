/*
 * Loads a shared mapping from store app names to registered names, keeps the list of download apps
 * in the cache file that Files manages, and lists the apps registered under the Windows Uninstall
 * keys. GetNameMapping replaces the static TheAppInfoMaps only when the JSON parses to a list, so
 * a missing or unreadable file keeps the list already there. Reading the cache never returns null,
 * and it turns entries left mid-download into state 2. Saving writes the whole list as JSON and
 * only logs a failure.
 */
using AppPlugs.NetWork;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace AppPlugs.Utils
{
    class AppInsUtils
    {
        private static readonly string NAME_MAP_FILE = "AppInfoMaps.json";
        /// <summary>
        /// Each path is tried under both LocalMachine and CurrentUser, and the WOW6432Node path is
        /// where 32-bit programs register on 64-bit Windows, so four keys are scanned in all.
        /// </summary>
        private static readonly string[] UNINSTALL_KEYS =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        //商店名称 => 安装后注册的名称
        public static List<AppInfoMap> TheAppInfoMaps = new List<AppInfoMap>();

        public static void GetNameMapping()
        {
            try
            {
                // CodeBase is a URI, so it goes through Uri.LocalPath to get a file path; the map
                // file is looked for beside the assembly, not in the current directory.
                string path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AppInsUtils).Assembly.CodeBase).LocalPath), NAME_MAP_FILE);
                var maps = (List<AppInfoMap>)StringUtils.JsonToObject(File.ReadAllText(path), new List<AppInfoMap>());
                if (maps != null)
                {
                    TheAppInfoMaps = maps;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("GetNameMapping==>" + e.Message);
            }
        }

        public static List<AppInfo> GetTheDownloadAppsFromCache()
        {
            string json = Files.GetSettings();
            // A missing cache file (null text) and a parse that gives null both end as an empty
            // list.
            var apps = (json == null ? null : (List<AppInfo>)StringUtils.JsonToObject(json, new List<AppInfo>())) ?? new List<AppInfo>();
            foreach (var app in apps)
            {
                //上次进程中的下载已随进程结束，按暂停处理
                if (app.State == 1)
                {
                    app.State = 2;
                }
            }
            // The state change is made only in memory; the cache file is not rewritten here.
            return apps;
        }

        public static void SaveTheDownloadApps(List<AppInfo> apps)
        {
            try
            {
                // Exceptions from serializing or writing are caught and logged, so the caller is
                // not told that a save failed.
                Files.SaveSettings(StringUtils.ObjectToJson(apps));
            }
            catch (Exception e)
            {
                Console.WriteLine("SaveTheDownloadApps==>" + e.Message);
            }
        }

        //从注册表读取已安装的应用
        public static List<AppInfoRes> GetTheAppsFromRes()
        {
            var resList = new List<AppInfoRes>();
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string keyPath in UNINSTALL_KEYS)
                {
                    // OpenSubKey gives null for a key that does not exist, such as the WOW6432Node
                    // path under CurrentUser, and that key is skipped.
                    using (RegistryKey uninstall = root.OpenSubKey(keyPath))
                    {
                        if (uninstall == null)
                        {
                            continue;
                        }
                        foreach (string name in uninstall.GetSubKeyNames())
                        {
                            using (RegistryKey app = uninstall.OpenSubKey(name))
                            {
                                // app is null if the subkey could not be opened, and entries
                                // without a DisplayName are skipped; versionNo and location stay
                                // null when those values are missing or are not strings.
                                string displayName = app?.GetValue("DisplayName") as string;
                                if (string.IsNullOrEmpty(displayName))
                                {
                                    continue;
                                }
                                resList.Add(new AppInfoRes
                                {
                                    packageName = displayName,
                                    versionNo = app.GetValue("DisplayVersion") as string,
                                    location = app.GetValue("InstallLocation") as string
                                });
                            }
                        }
                    }
                }
            }
            // The same DisplayName can appear more than once when an app is registered under
            // several of the keys; duplicates are kept.
            return resList;
        }
    }
}
