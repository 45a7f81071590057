/*
 * Tracks each app from download through silent install and reports every change through the
 * CallBack given to the constructor. DownloadAppList, loaded from the cache at construction, holds
 * one AppInfo per app name and is shared by callers and several background threads; some methods
 * lock it and others use it unlocked. CheckAndDoTask is the entry point: it starts a FileDownTask
 * whose DownloadProgress and DownloadComplete callbacks update the entry and save the list. On
 * completion the entry leaves the list, and an InsThread runs the installer and then polls for the
 * app to appear among installed apps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AppPlugs.Utils
{
    class AppDownload
    {

        /// <summary>
        /// Shared app entries keyed by appName; AddDownloadApp keeps names unique, and
        /// GetDownloadAppList hands out this same list.
        /// </summary>
        private List<AppInfo> DownloadAppList;
        /// <summary>
        /// Running download tasks, matched to apps by their tag, which is the app name given when
        /// each task is created.
        /// </summary>
        private List<FileDownTask> FileDownTaskList = new List<FileDownTask>();
        private Dictionary<string, int> ProcessDic = new Dictionary<string, int>();
        /// <summary>
        /// Installer threads, each named after its app so that RemoveInstallThread and AbortAppTask
        /// can find it.
        /// </summary>
        private List<InsThread> InstallThreadList = new List<InsThread>();
        private CallBack DownloadCallBack;
        public AppDownload(CallBack callBack)
        {
            DownloadCallBack = callBack;
            // Restores entries saved by earlier runs, so CheckAndDoTask finds paused or unfinished
            // downloads.
            DownloadAppList = AppInsUtils.GetTheDownloadAppsFromCache();
        }

        /// <summary>
        /// Adds the entry only if no entry with the same appName exists; a duplicate is dropped and
        /// the existing object keeps its state.
        /// </summary>
        private void AddDownloadApp(AppInfo app)
        {
            lock (DownloadAppList)
            {
                bool needAdd = true;
                for (int i = 0; i < DownloadAppList.Count; i++)
                {
                    if (DownloadAppList[i].appName.Equals(app.appName))
                    {
                        needAdd = false;
                        break;
                    }
                }
                if (needAdd)
                {
                    DownloadAppList.Add(app);
                }
            }
        }
        /// <summary>
        /// Returns CreateAndStartDownloadTask's result, which is true when a download is pending
        /// and false when the file is already on disk. In either case it reports an exposure for
        /// appId on a separate background thread.
        /// </summary>
        private bool StartDownloadTask(AppInfo app)
        {
            bool result=CreateAndStartDownloadTask(app);
            Console.WriteLine("CreateAndStartDownloadTask result===>" + result);
            new Thread(delegate ()
            {
                NetWork.Apps.AppExposure(app.appId);
            })
            { Name = "AppExposure=>" + app.appName, IsBackground = true }.Start();
            return result;
        }

        /// <summary>
        /// Builds the target path from name, version and file type. It creates a FileDownTask
        /// unless a task with the same tag exists or the file is already on disk, then marks the
        /// entry as downloading and adds it to the list. A file already present goes straight to
        /// DownloadComplete.
        /// </summary>
        private bool CreateAndStartDownloadTask(AppInfo app)
        {
            Console.WriteLine("CreateAndStartDownloadTask START==>");
            Console.WriteLine("CreateAndStartDownloadTask START app==>" + app.downloadUrl);
            bool needCreateTask = true;
            int count = FileDownTaskList.Count;
            for (int i = 0; i < count; ++i)
            {
                if (FileDownTaskList[i].GetTheTaskTag().Equals(app.appName))
                {
                    needCreateTask = false;
                    break;
                }
            }
            Console.WriteLine("CreateAndStartDownloadTask 2 needCreateTask==>" + needCreateTask);
            
            string fileType = "exe";
            string[] urlList = app.downloadUrl.Split('.');
            if (urlList.Length > 1 && urlList[urlList.Length - 1].Length < 4)
            {
                fileType = urlList[urlList.Length - 1];
            }
            else
            {
                fileType = FileDownTask.GetTheTargetRealType(app.downloadUrl);
                
            }
            // Colons are stripped from the version, and ToFileName replaces other invalid
            // characters: name "Foo", version "1:2" and type "exe" give "Foo12.exe" in the
            // download directory.
            string appVersion = app.versionNo.Replace(":", "");
            string path = Files.FILE_DOWNLOAD_DIR_PATH + "/" + ToFileName(app.appName + appVersion + "." + fileType);
            Console.WriteLine("CreateAndStartDownloadTask 2 path==>" + path);
            // A finished file, or an existing task for this name, means no new download is
            // started.
            if (!File.Exists(path) && needCreateTask)
            {
                FileDownTask fileDownTask = new FileDownTask(app.appName, DownloadComplete, DownloadProgress);
                fileDownTask.DownloadFile(app.downloadUrl, path, false);
                FileDownTaskList.Add(fileDownTask);
            }
            
            // State 1 is set even when the file exists; DownloadComplete below then takes the
            // entry out of the list again.
            app.State = 1;
            app.DownLoadPath = path;
            AddDownloadApp(app);
            // Returning false here makes ResumeTheDownload skip its downloading callback and save.
            if (File.Exists(path))
            {
                DownloadComplete(app.appName, path);
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Replaces each character reported by Path.GetInvalidFileNameChars with an underscore, so
        /// "a/b" becomes "a_b".
        /// </summary>
        private static string ToFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }
        private void StartDownloadTaskThread(AppInfo app)
        {
            new Thread(delegate ()
            {
                StartDownloadTask(app);
            })
            { Name = "StartDownloadTaskThread=>" + app.appName, IsBackground = true }.Start();
        }
        /// <summary>
        /// Runs on a background thread and works on a snapshot taken under the lock. An entry with
        /// the same name in State 1 is already downloading, so nothing happens. An entry in any
        /// other state is resumed by name, and with no entry a fresh download starts on another
        /// thread.
        /// </summary>
        public void CheckAndDoTask(AppInfo app)
        {
            new Thread(delegate ()
            {
                List<AppInfo> appList;
                lock (DownloadAppList)
                {
                    appList = new List<AppInfo>(DownloadAppList);
                }
                foreach (AppInfo appInfo in appList)
                {
                    if (appInfo.appName.Equals(app.appName))
                    {
                        if (appInfo.State == 1)
                        {
                            return;
                        }
                        ResumeTheDownload(app.appName);
                        return;

                    }
                }
                StartDownloadTaskThread(app);
            })
            { IsBackground = true, Name = "下载==》" + app.appName }.Start();
        }
        /// <summary>
        /// Drops the first install thread with this name without stopping it; it runs at the end of
        /// that thread's own work.
        /// </summary>
        private void RemoveInstallThread(string name)
        {

            foreach (InsThread taskThread in InstallThreadList)
            {
                if (taskThread.Name.Equals(name))
                {
                    InstallThreadList.Remove(taskThread);
                    break;
                }
            }

        }


        /// <summary>
        /// Aborts and removes the first download task and the first install thread whose names
        /// match; the list entry itself stays.
        /// </summary>
        public void AbortAppTask(string name)
        {
            foreach (FileDownTask taskThread in FileDownTaskList)
            {
                if (taskThread.tag.Equals(name))
                {
                    taskThread.AbortDownload();
                    FileDownTaskList.Remove(taskThread);
                    break;
                }
            }
            foreach (InsThread taskThread in InstallThreadList)
            {
                if (taskThread.Name.Equals(name))
                {
                    taskThread.Abort();
                    InstallThreadList.Remove(taskThread);
                    return;
                }
            }
        }
        /// <summary>
        /// Deletes the app's file from one source only, checked in order: a running download's
        /// temporary file, then an install thread's installer file, then the entry's DownLoadPath.
        /// Once one of these is found, the later ones are not checked.
        /// </summary>
        public void DelAppFiles(string name)
        {
            string filePath = null;
            foreach (FileDownTask taskThread in FileDownTaskList)
            {
                if (taskThread.tag.Equals(name))
                {
                    filePath = taskThread.fileTmpPath;
                    taskThread.AbortDownload();
                    FileDownTaskList.Remove(taskThread);
                    break;
                }
            }
            if (filePath != null)
            {
                Files.DelFile(filePath);
                return;
            }
            foreach (InsThread taskThread in InstallThreadList)
            {
                if (taskThread.Name.Equals(name))
                {
                    filePath = taskThread.FilePath;
                    taskThread.Abort();
                    InstallThreadList.Remove(taskThread);
                    break;
                }
            }

            if (filePath != null)
            {
                Files.DelFile(filePath);

                return;
            }
            // In this last case the entry is removed, and its saved path is deleted or, when that
            // file is absent, the same path with ".tmp" appended.
            foreach (AppInfo appInfo in DownloadAppList)
            {
                if (appInfo.appName.Equals(name))
                {
                    filePath = appInfo.DownLoadPath;
                    DownloadAppList.Remove(appInfo);
                    break;
                }
            }
            if (filePath != null)
            {
                if (Files.Exists(filePath))
                {
                    Files.DelFile(filePath);
                }
                else
                {
                    Files.DelFile(filePath + ".tmp");
                }
                return;
            }

        }
        /// <summary>
        /// Aborts each task from a copy of the list and ignores any exception, so a failing task
        /// neither stops the loop nor breaks the enumeration; the list is cleared afterwards.
        /// </summary>
        public void AbortAllDownloadThread()
        {
            try
            {
                foreach (FileDownTask taskThread in new List<FileDownTask>(FileDownTaskList))
                {
                    try
                    {
                        taskThread.AbortDownload();
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }
            FileDownTaskList.Clear();

        }
        /// <summary>
        /// Removes the first entry with this name without locking and without touching any running
        /// task.
        /// </summary>
        public void RemoveDownload(string name)
        {
            foreach (AppInfo appInfo in DownloadAppList)
            {
                if (appInfo.appName.Equals(name))
                {
                    DownloadAppList.Remove(appInfo);
                    break;
                }
            }
        }

        public void ClearDownloadList()
        {
            lock (DownloadAppList)
            {
                DownloadAppList.Clear();
            }
        }
        /// <summary>
        /// Returns the live list, not a copy, so callers share it with the background threads that
        /// change it.
        /// </summary>
        public List<AppInfo> GetDownloadAppList()
        {
            return DownloadAppList;
        }
        public List<InsThread> GetInstallList()
        {
            return InstallThreadList;
        }
        /// <summary>
        /// Writes the whole list as JSON through Files.SaveSettings, whereas UpdateSaves goes
        /// through AppInsUtils.
        /// </summary>
        public void SaveDownloadCache()
        {
            Files.SaveSettings(StringUtils.ObjectToJson(DownloadAppList));
        }


        /// <summary>
        /// Same pattern as AbortAllDownloadThread, applied to installer threads.
        /// </summary>
        public void AbortAllInstallThread()
        {
            try
            {
                foreach (InsThread taskThread in new List<InsThread>(InstallThreadList))
                {
                    try
                    {
                        taskThread.Abort();
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }

            InstallThreadList.Clear();
        }


        /// <summary>
        /// Starts the installer on an InsThread named after the app and records it, so it can later
        /// be aborted or removed by name.
        /// </summary>
        private void DealDownloadComplete(AppInfo app, string filePath)
        {


            InsThread insThread = new InsThread(app.appName, filePath, delegate ()
            {
                DealDownloadCompleteThread(app, filePath);
            });
            insThread.Start();
            InstallThreadList.Add(insThread);

        }
        /// <summary>
        /// Reports state 3 at 100 percent, launches the installer silently, then polls CheckAppReal
        /// every two seconds. On success CheckAppReal has already reported state 4. Two minutes
        /// without success, or a launch that throws, reports state 6 with error 4. In every case it
        /// then saves the list and drops its own InsThread.
        /// </summary>
        private void DealDownloadCompleteThread(AppInfo app, string filePath)
        {
            UpdateCallback(app.appName, 100, 3, 0, 0L);
            DateTime checkStartTime = DateTime.Now;
            bool started = true;
            try
            {
                Console.WriteLine("filePath===>" + filePath);
                // A path ending in "exe" runs with "/S" and is waited for. An "msi" is launched,
                // without waiting, only for two specific app names, each given a fixed install
                // location. Other files are not launched, but the polling below still runs.
                if (filePath.EndsWith("exe"))
                {
                    Console.WriteLine("filePath===>/S");
                    using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(filePath, "/S"))
                    {
                        process.WaitForExit();
                    }
                }
                else if (filePath.EndsWith("msi"))
                {
                    Console.WriteLine("filePath===>/QN");
                    //已知处理的msi程序Edge/谷歌浏览器
                    if (app.appName.Equals("谷歌浏览器"))
                    {
                        System.Diagnostics.Process.Start(filePath, "/QN ARPINSTALLLOCATION=\"C:\\Program Files\\Google\\Chrome\"")?.Dispose();
                    }
                    else if (app.appName.Equals("Microsoft Edge"))
                    {
                        System.Diagnostics.Process.Start(filePath, "/QN ARPINSTALLLOCATION=\"C:\\Program Files (x86)\\Microsoft\\Edge\\Application\"")?.Dispose();

                    }




                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                UpdateCallback(app.appName, 100, 6, 4, 0L);
                started = false;
            }
            Console.WriteLine("进入静默等待流程");
            // started is false only when launching threw; that error was already reported, so
            // polling is skipped.
            while (started)
            {
                // If the sleep is interrupted an error is reported, but polling continues.
                try
                {
                    Thread.Sleep(2000);
                }
                catch
                {
                    UpdateCallback(app.appName, 100, 6, 4, 0L);
                }
                Console.WriteLine("进入静默等待流程===》检测");
                if (!CheckAppReal(app, filePath))
                {
                    // The two-minute limit counts from before the installer ran, so the run time
                    // of an "exe" install uses part of it.
                    if (checkStartTime.AddMinutes(2) < DateTime.Now)
                    {

                        Console.WriteLine("进入静默等待流程===》超时");
                        UpdateCallback(app.appName, 100, 6, 4, 0L);
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            // This cleanup runs after success, timeout and launch failure alike.
            ProcessDic.Remove(app.appName);
            UpdateSaves(true);
            RemoveInstallThread(app.appName);

        }

        /// <summary>
        /// FileDownTask's completion callback, which is also called directly when the file already
        /// exists. It removes the finished task, then takes the entry out of the list under the
        /// lock. The download is reported and installation started only if an entry was found, so a
        /// name no longer in the list installs nothing.
        /// </summary>
        public void DownloadComplete(string tag, string filePath)
        {
            foreach (FileDownTask task in FileDownTaskList)
            {
                if (task.tag.Equals(tag))
                {
                    FileDownTaskList.Remove(task);
                    break;
                }
            }
            AppInfo app = null;
            lock (DownloadAppList)
            {
                for (int i = 0; i < DownloadAppList.Count; i++)
                {


                    if (DownloadAppList[i].appName.Equals(tag))
                    {
                        app = DownloadAppList[i];
                        DownloadAppList.Remove(app);
                        break;
                    }
                }
            }
            if (app != null)
            {
                NetWork.Apps.ReportDownload(app.appId, false);
                DealDownloadComplete(app, filePath);
            }
        }
        /// <summary>
        /// A match whose location is null counts as not installed.
        /// </summary>
        private bool CheckAppInstalled(AppInfo app)
        {

            return CheckAppPath(app.appName) != null;

        }

        /// <summary>
        /// Returns the install location of the first installed app whose packageName equals, or
        /// starts with, the name after mapping. It returns null when the installed list is null or
        /// empty or nothing matches. For example, "Foo" matches an installed "Foo Pro".
        /// </summary>
        public string CheckAppPath(string appName)
        {
            List<NetWork.AppInfoRes> resList = AppInsUtils.GetTheAppsFromRes();
            if (resList == null || resList.Count == 0)
            {

                return null;
            }

            foreach (NetWork.AppInfoRes res in resList)
            {
                foreach (NetWork.AppInfoMap appInfoMap in AppInsUtils.TheAppInfoMaps)
                {
                    // A map entry whose packageName equals the trimmed name replaces it with its
                    // trimmed localName; the new name stays in use for later iterations of the
                    // outer loop.
                    if (appInfoMap.packageName.Equals(appName.Trim()))
                    {
                        appName = appInfoMap.localName.Trim();
                    }
                }
                if (res.packageName.Equals(appName) || (res.packageName.StartsWith(appName)))
                {
                    return res.location;
                }
            }
            return null;
        }
        private bool CheckVersionNew(string has, string net)
        {
            return true;
        }

        /// <summary>
        /// When the app is found, reports the install to the server and sends state 4 before
        /// returning true.
        /// </summary>
        private bool CheckAppReal(AppInfo app, string filePath)
        {
            bool result = CheckAppInstalled(app);
            if (result)
            {
                NetWork.Apps.ReportInstalled(app.appId, false);
                UpdateCallback(app.appName, 100, 4, 0, 0L);
            }
            return result;
        }
        /// <summary>
        /// Deletes a file on a background thread and retries every ten seconds while deletion
        /// throws; a missing file ends the loop, because File.Delete does not throw for one.
        /// </summary>
        private void StartDelFileThread(string filePath)
        {
            new Thread(delegate ()
            {
                bool next = true;
                while (next)
                {
                    try
                    {
                        next = File.Exists(filePath);
                        File.Delete(filePath);
                        next = false;
                    }
                    catch
                    {
                        try
                        {
                            Thread.Sleep(10000);
                        }
                        catch
                        {

                        }
                    }
                }
            })
            { Name = "删除安装文件", IsBackground = true }.Start();

        }


        /// <summary>
        /// Drops the task for this tag and marks its entry State 6, with errorCode 1 when
        /// PlugManager reports a network error and 3 otherwise.
        /// </summary>
        private void DealDownloadError(string tag)
        {
            foreach (FileDownTask task in FileDownTaskList)
            {
                if (task.tag.Equals(tag))
                {
                    FileDownTaskList.Remove(task);
                    break;
                }
            }
            lock (DownloadAppList)
            {
                for (int i = 0; i < DownloadAppList.Count; i++)
                {
                    AppInfo app = DownloadAppList[i];
                    if (app.appName.Equals(tag))
                    {
                        app.State = 6;
                        app.errorCode = AppPlug.PlugManager.GetInstance().NetError ? 1 : 3;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// FileDownTask's progress callback. size and percent both -100 signal a failed download;
        /// size -100 alone still sends state 6 with error 3. A peace of -100 is stored as zero
        /// speed but is forwarded unchanged, and the list is saved on every call.
        /// </summary>
        public void DownloadProgress(string tag, long size, int percent, long peace)
        {
            if (size == -100L && percent == -100)
            {
                DealDownloadError(tag);
            }
            int process = UpdateDownloadData(tag, size, percent, peace == -100L ? 0L : peace);
            UpdateCallback(tag, process, size != -100L ? 1 : 6, size != -100L ? 0 : 3, peace);
            UpdateSaves(process == 100 || size == -100L);
        }
        /// <summary>
        /// Updates the matching entry and returns its upPercent; with no match the raw percent
        /// comes back. size -100 marks the entry failed and -99 keeps it downloading, both with
        /// speed "0M/s" and the percent unchanged. Otherwise percent is capped at 100, so 130
        /// becomes 100.
        /// </summary>
        private int UpdateDownloadData(string tag, long size, int percent, long peace)
        {
            lock (DownloadAppList)
            {
                for (int i = 0; i < DownloadAppList.Count; i++)
                {
                    AppInfo app = DownloadAppList[i];
                    if (app.appName.Equals(tag))
                    {
                        if (size == -100L)
                        {
                            app.State = 6;
                            app.PeaceStr = "0M/s";
                        }
                        else if (size == -99L)
                        {
                            app.State = 1;
                            app.PeaceStr = "0M/s";
                        }
                        else
                        {
                            app.State = 1;
                            if (percent >= 100)
                            {
                                percent = 100;
                            }
                            app.upPercent = percent;
                            // Speed is peace divided by 1024 with two decimals: 2560 gives
                            // "2.50M/s".
                            string peaceStr = string.Format("{0:F2}", peace / 1024.0);
                            app.PeaceStr = peaceStr + "M/s";
                        }
                        return app.upPercent;
                    }
                }
                return percent;
            }
        }
        /// <summary>
        /// Saves the current list through AppInsUtils while holding its lock, so the locked
        /// sections here cannot change it during the save.
        /// </summary>
        private void UpdateSaves(bool force)
        {
            lock (DownloadAppList)
            {
                AppInsUtils.SaveTheDownloadApps(DownloadAppList);
            }
        }
        /// <summary>
        /// Looks the entry up under the lock and restarts it through StartDownloadTask. The
        /// downloading callback, carrying the stored percent, and the save happen only when a
        /// download is actually pending; a file already on disk goes through DownloadComplete
        /// instead.
        /// </summary>
        public void ResumeTheDownload(string name)
        {
            AppInfo toStart = null;
            int process = 0;
            bool result = false;
            lock (DownloadAppList)
            {
                for (int i = 0; i < DownloadAppList.Count; i++)
                {
                    if (DownloadAppList[i].appName.Equals(name))
                    {
                        toStart = DownloadAppList[i];
                        process = DownloadAppList[i].upPercent;
                        break;
                    }
                }
            }
            if (toStart != null)
            {
                result = StartDownloadTask(toStart);
            }
            if (result)
            {
                UpdateCallback(name, process, 1, 0, 0L);
                UpdateSaves(true);
            }
        }
        /// <summary>
        /// Pauses and removes the task, then sets the entry to State 2. Returns true if either was
        /// found, and in that case reports state 2 with the stored percent, or 100 when there is no
        /// entry. The list is saved regardless.
        /// </summary>
        public bool PauseTheDownload(string name)
        {
            bool isFind = false;
            for (int i = 0; i < FileDownTaskList.Count; i++)
            {
                if (FileDownTaskList[i].GetTheTaskTag().Equals(name))
                {
                    FileDownTaskList[i].PauseDownload();
                    FileDownTaskList.Remove(FileDownTaskList[i]);
                    isFind = true;
                    break;
                }
            }
            int process = 100;

            for (int i = 0; i < DownloadAppList.Count; i++)
            {
                if (DownloadAppList[i].appName.Equals(name))
                {
                    process = DownloadAppList[i].upPercent;
                    DownloadAppList[i].State = 2;
                    isFind = true;
                    break;
                }
            }
            if (isFind)
            {
                UpdateCallback(name, process, 2, 0, 0L);
            }
            UpdateSaves(true);
            return isFind;
        }
        /// <summary>
        /// Pauses every task but, unlike PauseTheDownload, leaves the tasks in the list and the
        /// entry states unchanged.
        /// </summary>
        public void PauseAllDownLoad()
        {
            for (int i = 0; i < FileDownTaskList.Count; i++)
            {
                FileDownTaskList[i].PauseDownload();
            }
        }
        /// <summary>
        /// Invokes the constructor's callback synchronously on the calling thread, which may be any
        /// of the background threads used here.
        /// </summary>
        private void UpdateCallback(string tag, int process, int state, int errCode, long peace)
        {
            DownloadCallBack(tag, process, state, errCode, peace);
        }
        /// <summary>
        /// Arguments: app name, percent, state code, error code and the raw speed value.
        /// </summary>
        public delegate void CallBack(string tag, int process, int state, int errCode, long peace);

    }
}
