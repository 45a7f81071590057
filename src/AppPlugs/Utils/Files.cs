/*
 * Builds fixed paths under the local application data folder for downloaded files and for the
 * download cache, and wraps the few file operations the rest of the code uses. The paths are
 * static fields, computed once when the class is first used. The cache file is read, written and
 * deleted under one lock, so a save from one thread cannot interleave with a read or a clear from
 * another. DelFile logs failures instead of throwing.
 */
using System;
using System.IO;

namespace AppPlugs.Utils
{
    class Files
    {
        private static readonly string APP_DIR_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), PubDef.PATH);
        public static readonly string FILE_DOWNLOAD_DIR_PATH = Path.Combine(APP_DIR_PATH, "Download");
        private static readonly string SETTINGS_FILE_PATH = Path.Combine(APP_DIR_PATH, "DownloadCache.json");
        private static readonly object SettingsLock = new object();

        public static void CreateAppDir()
        {
            // Also creates APP_DIR_PATH, and does nothing for folders that already exist.
            Directory.CreateDirectory(FILE_DOWNLOAD_DIR_PATH);
        }

        public static void SaveSettings(string json)
        {
            lock (SettingsLock)
            {
                File.WriteAllText(SETTINGS_FILE_PATH, json);
            }
        }

        public static string GetSettings()
        {
            lock (SettingsLock)
            {
                // Gives null rather than throwing when no cache exists; AppInsUtils turns that
                // into an empty list.
                return File.Exists(SETTINGS_FILE_PATH) ? File.ReadAllText(SETTINGS_FILE_PATH) : null;
            }
        }

        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static void DelFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Console.WriteLine("删除文件失败==>" + path + " " + e.Message);
            }
        }

        //清除下载的文件、未完成的文件和下载缓存
        public static void ClearTheAppDirs()
        {
            if (Directory.Exists(FILE_DOWNLOAD_DIR_PATH))
            {
                // Only files directly inside Download are deleted; subfolders and the folder
                // itself remain.
                foreach (string file in Directory.GetFiles(FILE_DOWNLOAD_DIR_PATH))
                {
                    DelFile(file);
                }
            }
            lock (SettingsLock)
            {
                DelFile(SETTINGS_FILE_PATH);
            }
        }
    }
}
