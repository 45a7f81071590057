/*
 * Runs a queue of named apps one at a time and reports each step through a single host callback.
 * StartAppDownload looks the names up on the server and builds TheAppList in request order.
 * StartDownLoadBy walks that list by CurDealAppIndex: it skips installed or unresolvable entries
 * and hands the rest to AppDownload. AppDownload's reports come back through AppDownloadCallBack,
 * which advances the index once an app reaches state 4 or 6. HasFileSize, HasDownSize and
 * TotalSize hold byte counts for the whole queue and feed the overall percentage. NetError and
 * DealAllFiles stop the chain from other threads by making the callback and StartDownLoadBy return
 * early.
 */
using AppPlugs;
using AppPlugs.NetWork;
using AppPlugs.PipeMsg;
using AppPlugs.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace AppPlug
{
    class PlugManager
    {
        static PlugManager plugManager;
        /// <summary>
        /// Creates the manager lazily on first use, making sure the app directory exists and a
        /// fresh AppDownload is wired to AppDownloadCallBack. After DelInstance, the next call
        /// builds a new manager that has no callback until SetCallBack is called again.
        /// </summary>
        public static PlugManager GetInstance()
        {
            if (plugManager == null)
            {
                plugManager = new PlugManager();
                Files.CreateAppDir();
                plugManager.Start();
            }
            return plugManager;
        }


        /// <summary>
        /// Only drops the static reference, so the next GetInstance starts over with an empty list
        /// and zeroed counters.
        /// </summary>
        public static void DelInstance()
        {
            plugManager = null;
        }


        /// <summary>
        /// Queue in processing order; StartAppDownload replaces the whole list twice, first with
        /// placeholders and then with the search results.
        /// </summary>
        List<AppInfo> TheAppList = new List<AppInfo>();
        /// <summary>
        /// -1 means the current names have not reached the download phase, 0 to Count-1 is the app
        /// being handled, and Count means stopped, which makes AppDownloadCallBack ignore late
        /// reports.
        /// </summary>
        private int CurDealAppIndex = -1;

        /// <summary>
        /// Snapshot for polling: apps in state 3 or 4 report 100 percent whatever their stored
        /// upPercent, and the others keep their stored value.
        /// </summary>
        public List<AppInfoForPipe> GetRunTaskData()
        {
            var data = new List<AppInfoForPipe>();
            foreach (var item in TheAppList)
            {
                var pipeData = new AppInfoForPipe()
                {
                    appName = item.appName,
                    State = item.State,
                    upPercent = (item.State == 3 || item.State == 4) ? 100 : item.upPercent,
                    errorCode = item.errorCode,
                    Size = item.size
                };
                data.Add(pipeData);
            }
            return data;
        }

        private AppDownload AppManager;
        /// <summary>
        /// While true, AppDownloadCallBack discards reports and StartDownLoadBy starts nothing;
        /// Start, ResumeAppTask and StartAppDownload clear it again.
        /// </summary>
        public bool NetError = false;

        private InterFace.DownloadCallBack downloadCallBack;
        /// <summary>
        /// Last overall percentage sent; it suppresses repeated progress reports and becomes the
        /// percentage of the final abort or kill report.
        /// </summary>
        int LastProcess;

        public void SetCallBack(InterFace.DownloadCallBack callBack)
        {
            downloadCallBack = callBack;
        }

        /// <summary>
        /// Must run before any download method, since StartDownLoadBy, GetTheAppPath and
        /// DealAllFiles use AppManager.
        /// </summary>
        public void Start()
        {
            NetError = false;
            AppManager = new AppDownload(AppDownloadCallBack);
        }

        /// <summary>
        /// Acts only when the flag actually changes. When it turns true with broad set and the
        /// queue has not started (index -1), a single failure for the first requested app is
        /// reported. Otherwise the current and all later apps are marked state 6, keeping errorCode
        /// 2 on unresolved ones and setting 1 on the rest, and one report for the current app is
        /// sent.
        /// </summary>
        public void SetNetError(bool flag, bool broad)
        {
            if (NetError != flag)
            {
                Console.WriteLine("SetNetError=>" + flag);
                NetError = flag;
                if (NetError && broad)
                {
                    Console.WriteLine("SetNetError CurDealAppIndex=>" + CurDealAppIndex);
                    if (CurDealAppIndex == -1)
                    {
                        SendData(new AppInfoForPipe()
                        {
                            appName = TheAppList[0].appName,
                            State = 6,
                            errorCode = 1,
                            appDownPro = 0,
                            Peace = 0
                        });
                    }
                    else if (CurDealAppIndex < TheAppList.Count)
                    {
                        for (int i = CurDealAppIndex; i < TheAppList.Count; i++)
                        {
                            Console.WriteLine("SetNetError i=>" + i);
                            TheAppList[i].State = 6;
                            if (TheAppList[i].errorCode != 2)
                            {
                                TheAppList[i].errorCode = 1;
                            }
                        }
                        SendData(new AppInfoForPipe()
                        {
                            appName = TheAppList[CurDealAppIndex].appName,
                            State = 6,
                            errorCode = 1,
                            appDownPro = 0,
                            Peace = 0
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The app updated is always the one at CurDealAppIndex; tag is only echoed back as the app
        /// name.
        /// </summary>
        public void AppDownloadCallBack(string tag, int process, int state, int errCode, long peace)
        {
            // Reports that arrive after a network failure are dropped so they do not overwrite the
            // failure states SetNetError wrote.
            if (NetError) // 直接跳出
            {
                return;
            }

            if (CurDealAppIndex == TheAppList.Count)
            {
                return;
            }
            AppInfo appInfo = TheAppList[CurDealAppIndex];
            // While in progress the current app counts for at most 95 percent of its size, and the
            // rest is added when it finishes. For example, size 2000, process 50 and HasFileSize
            // 1000 give 2000*95*50/10000 + 1000 = 1950, which with TotalSize 5000 is 39 percent;
            // HasDownSize becomes 1000 + 1000 = 2000.
            long theHasSize = appInfo.size * 95 * process / 10000 + HasFileSize;
            int upPercent = TotalSize == 0 ? 0 : (int)(theHasSize * 100 / TotalSize);
            HasDownSize = HasFileSize + appInfo.size * process / 100;
            // Repeated in-progress (state 1) reports with an unchanged overall percentage are
            // dropped, so only changes reach the host.
            if (appInfo.State == state && upPercent == LastProcess && state == 1)
            {
                return;
            }

            appInfo.State = state;
            appInfo.errorCode = errCode;

            // States 4 and 6 close the app: its full size joins HasFileSize and the percentage is
            // recomputed from closed apps only, so a failed app still moves overall progress
            // forward.
            if (state == 4 || state == 6)
            {
                HasFileSize += appInfo.size;
                upPercent = TotalSize == 0 ? 0 : (int)(HasFileSize * 100 / TotalSize);
            }

            LastProcess = upPercent;
            var dealData = new AppInfoForPipe()
            {
                appName = tag,
                State = state,
                upPercent = upPercent,
                Peace = peace,
                appDownPro = process,
                errorCode = NetError ? 1 : errCode
            };
            SendData(dealData);
            //消失，或提示安装出错
            if (state == 4 || state == 6)
            {
                // The next app is started on the thread that delivered this callback.
                CurDealAppIndex++;
                StartDownLoadBy();
            }
        }


        /// <summary>
        /// Runs synchronously on the caller's thread and restarts from the first entry. Error codes
        /// are cleared and every entry not in state 4 goes back to state 0, so a resume re-runs
        /// anything not installed. Entries the search never resolved still have no downloadUrl, so
        /// StartDownLoadBy fails them again with errorCode 2.
        /// </summary>
        private void StartDownLoadThread()
        {
            CurDealAppIndex = 0;
            HasFileSize = 0;
            foreach (var item in TheAppList)
            {
                item.errorCode = 0;
                if (item.State != 4)
                {
                    item.State = 0;
                }
            }
            StartDownLoadBy();
        }

        /// <summary>
        /// Entries that need no download are reported and then followed by a recursive call for the
        /// next index, so a run of skipped entries becomes nested calls paced one second apart. A
        /// real download returns right after CheckAndDoTask, and the chain continues from
        /// AppDownloadCallBack.
        /// </summary>
        private void StartDownLoadBy()
        {
            if (CurDealAppIndex >= TheAppList.Count || NetError)
            {
                return;
            }
            // 开始任务
            Console.WriteLine("StartDownLoadBy");
            var appInfo = TheAppList[CurDealAppIndex];
            // Already installed: its size counts as completed bytes and it is reported as state 4
            // with 100 percent for the app.
            if (appInfo.State == 4)
            {
                HasFileSize += appInfo.size;
                int upPercent = TotalSize == 0 ? 0 : (int)(HasFileSize * 100 / TotalSize);

                var dealData = new AppInfoForPipe()
                {
                    appName = appInfo.appName,
                    State = 4,
                    errorCode = 0,
                    Peace = 0,
                    upPercent = upPercent,
                    appDownPro = 100
                };
                SendData(dealData);
                try
                {
                    Thread.Sleep(1000);
                }
                catch { }
                CurDealAppIndex++;
                StartDownLoadBy();
            }
            else if (appInfo.errorCode == 2 || string.IsNullOrEmpty(appInfo.downloadUrl))
            {
                // No download source, either not returned by the search or already marked with
                // errorCode 2. Its size is not added to HasFileSize, which matches TotalSize never
                // including unresolved apps. When TotalSize is 0, as when nothing was found, the
                // overall percentage is sent as 100 rather than 0.
                appInfo.State = 6;
                appInfo.errorCode = 2;
                var dealData = new AppInfoForPipe()
                {
                    appName = appInfo.appName,
                    State = 6,
                    errorCode = 2,
                    Peace = 0,
                    upPercent = TotalSize == 0 ? 100 : (int)(HasFileSize * 100 / TotalSize),
                    appDownPro = 0
                };
                SendData(dealData);
                try
                {
                    Thread.Sleep(1000);
                }
                catch { }
                CurDealAppIndex++;
                StartDownLoadBy();
            }
            else
            {
                AppManager.CheckAndDoTask(appInfo);
            }
        }
        /// <summary>
        /// Returns a fixed message string instead of a path when the name is empty or AppManager
        /// finds nothing, so the result is never null.
        /// </summary>
        public string GetTheAppPath(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                Console.WriteLine("GetTheAppPath 请输入正确的应用名称");
                return "请输入正确的应用名称";
            }
            var appPath = AppManager.CheckAppPath(name);
            appPath = appPath == null ? "未查找到相关路径" : appPath;
            return appPath;
        }

        /// <summary>
        /// Names from the last StartAppDownload call; DealAllFiles clears it so that ResumeAppTask
        /// answers 2 afterwards.
        /// </summary>
        private string[] AppNames;


        /// <summary>
        /// Returns 0 as soon as the worker thread starts. If the previous run never got past the
        /// lookup (index -1, as after a network failure during the search), the lookup is repeated;
        /// otherwise the existing list is re-run from its first entry.
        /// </summary>
        public int ResumeAppTask()
        {
            NetError = false;
            if (AppNames == null || AppNames.Length == 0)
            {
                return 2;
            }
            //开始任务
            new Thread(() =>
            {
                if (CurDealAppIndex == -1)
                {
                    StartAppDownload(AppNames);
                }
                else
                {
                    StartDownLoadThread();
                }
            })
            { IsBackground = true, Name = "ResumeAppTask" }.Start();
            return 0;
        }

        /// <summary>
        /// NetError is cleared on the caller's thread, while lookup and downloading run on a
        /// background thread, so the method returns before any report is sent.
        /// </summary>
        public void StartAppDownload(string[] names)
        {
            NetError = false;
            //开始任务
            new Thread(() =>
            {
                AppNames = names;
                CurDealAppIndex = -1;
                Files.CreateAppDir();

                var appList = new List<AppInfo>();
                TotalSize = 0;

                foreach (var item in names)
                {
                    // Every requested name starts as a failure placeholder, so names the search
                    // does not return, or returns without a downloadUrl, stay failed.
                    var app = new AppInfo
                    {
                        appName = item,
                        State = 6,
                        errorCode = 2
                    };
                    appList.Add(app);
                }
                TheAppList = appList;
                // 询价
                var beans = AppPlugs.NetWork.Apps.SearchAppBy(names);
                // A network failure flagged during the lookup ends the thread with CurDealAppIndex
                // still -1, which makes ResumeAppTask repeat the lookup.
                if (NetError)
                {
                    foreach (var item in TheAppList)
                    {
                        item.errorCode = 1;
                    }
                    SendData(new AppInfoForPipe()
                    {
                        appName = TheAppList[0].appName,
                        State = 6,
                        errorCode = 1,
                        appDownPro = 0,
                        Peace = 0
                    });
                    return; // 联网开始失败，则不做任何动作
                }
                if (beans == null || beans.Count == 0)
                {
                    Console.WriteLine("未获取任何应用信息====》");
                }
                else
                {
                    Console.WriteLine("获取到应用信息====》");
                    List<AppInfo> searchedAppList = new List<AppInfo>();
                    // The request order is kept. For each name, the first bean with the same
                    // appName and a non-empty downloadUrl replaces the placeholder and adds its
                    // size to TotalSize. A name listed twice matches the same bean object both
                    // times, so that bean is queued twice and its size counted twice.
                    foreach (var item in TheAppList)
                    {
                        var notFound = true;
                        foreach (var bean in beans)
                        {
                            if (item.appName.Equals(bean.appName) && !string.IsNullOrEmpty(bean.downloadUrl))
                            {
                                notFound = false;
                                bean.State = 0;
                                bean.errorCode = 0;
                                searchedAppList.Add(bean);
                                TotalSize += bean.size;
                                break;
                            }
                        }
                        if (notFound)
                        {
                            searchedAppList.Add(item);
                        }
                    }
                    TheAppList = searchedAppList;
                }
                StartDownLoadThread();
            })
            { IsBackground = true, Name = "MainDownload" }.Start();
        }

        /// <summary>
        /// The size and total arguments always carry the queue-wide HasDownSize and TotalSize, not
        /// the reported app's own size.
        /// </summary>
        private void SendData(AppInfoForPipe data)
        {

            if (NetError)
            {
                Console.WriteLine("SendData=>" + data.appName + "errorCode==>" + data.errorCode);
            }
            downloadCallBack(data.appName, data.upPercent,
                data.appDownPro, data.Peace, HasDownSize,
                TotalSize, data.State, data.errorCode);
        }

        /// <summary>
        /// HasFileSize sums the sizes of closed or already installed apps, HasDownSize adds the
        /// downloaded share of the current app, and TotalSize sums the sizes of the apps the search
        /// resolved.
        /// </summary>
        private long HasFileSize = 0;
        private long HasDownSize = 0;
        private long TotalSize = 0;

        public void DealAllFiles()
        {
            DealAllFiles(false);
        }

        /// <summary>
        /// Works on a new thread. Setting CurDealAppIndex to Count makes late callbacks and
        /// StartDownLoadBy do nothing. Download and install threads are then aborted, and
        /// FileDownTask.TASKCOUNT is polled every 500 ms until it reaches 0 before the download
        /// list and app directories are cleared.
        /// </summary>
        private void DealAllFiles(bool killIf)
        {
            new Thread(() =>
            {
                AppNames = null;
                CurDealAppIndex = TheAppList.Count; //不再开始后续应用
                AppManager.AbortAllDownloadThread();
                AppManager.AbortAllInstallThread();
                Console.WriteLine("等待下载线程结束=");
                while (FileDownTask.TASKCOUNT > 0)
                {
                    Console.WriteLine("=");
                    Thread.Sleep(500);
                }

                AppManager.ClearDownloadList();
                Files.ClearTheAppDirs();

                // Final states: 3 becomes 4, and anything neither installed nor unresolved
                // (errorCode 2) becomes state 6 with errorCode 5.
                foreach (var item in TheAppList)
                {
                    if (item.State == 3)
                    {
                        item.State = 4;
                    }
                    if (item.State != 4 && item.errorCode != 2)
                    {
                        item.State = 6;
                        item.errorCode = 5;
                    }
                }
                // One summary report with an empty app name closes the run, carrying the last sent
                // percentage: errorCode 6 for a kill and 5 for an abort. Work.TheCallBack ends the
                // session on errorCode 6.
                if (killIf)
                {
                    var sendData = new AppInfoForPipe()
                    {
                        appName = "",
                        State = 6,
                        errorCode = 6,
                        Peace = 0,
                        upPercent = LastProcess,
                        appDownPro = 0
                    };
                    SendData(sendData);
                }
                else
                {
                    var sendData = new AppInfoForPipe()
                    {
                        appName = "",
                        State = 6,
                        errorCode = 5,
                        Peace = 0,
                        upPercent = LastProcess,
                        appDownPro = 0
                    };
                    SendData(sendData);
                }

            }).Start();
        }

        public void DealKill()
        {
            DealAllFiles(true);
        }


        /// <summary>
        /// Accepts a message only when check equals StringUtils.MD5 of data wrapped in fixed prefix
        /// and suffix text, and then returns the text before the first colon. It returns null when
        /// either field is null or the hash differs.
        /// </summary>
        string CheckAndGetData(PipeMsgData msg)
        {
            if (msg.data != null && msg.check != null)
            {
                var dataValue = "Hoo>>" + msg.data + ">>Evvanex";
                var needCheck = StringUtils.MD5(dataValue);
                if (msg.check.Equals(needCheck))
                {
                    return msg.data.Split(':')[0];
                }
            }
            return null;
        }
    }
}
