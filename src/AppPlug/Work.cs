/*
 * Static entry points for the host, each delegating to the PlugManager singleton. They return 0 on
 * success, 1 when Start has not run or KillWorks has run since, and 2 for missing input. Start
 * stores the host delegate and hands TheCallBack to the manager. TheCallBack forwards each report
 * and, on errorCode 6, drops both the delegate and the manager instance.
 */
using AppPlug;
using AppPlugs;
using AppPlugs.PipeMsg;
using AppPlugs.Utils;
using System;
using System.Collections.Generic;

namespace AppPlug
{
	public class Work
    {
        public static InterFace.DownloadCallBack TheAppCallBack = null;
        /// <summary>
        /// Gate for the task methods: Start clears it and KillWorks sets it again, so after a kill
        /// they return 1 until Start runs once more.
        /// </summary>
        private static bool CheckNotDone = true;
        private static string CheckStr = "HooLiLo";
        public static void TheCallBack(string name, int process, int downPro, long peace,long size,long total, int state, int errorCode)
        {
			if (TheAppCallBack != null)
			{
				TheAppCallBack(name, process, downPro, peace,size,total, state, errorCode);
                if(errorCode == 6)
                {
					TheAppCallBack = null;
					PlugManager.DelInstance();
				}
			}
        }

		public static int Start(string check, string timp, InterFace.DownloadCallBack callBack)
		{
            if(callBack == null)
            {
                return 2;
            }
            TheAppCallBack = callBack;
            AppInsUtils.GetNameMapping();
			CheckNotDone = false;
			PlugManager.GetInstance().SetCallBack(TheCallBack);
			if (CheckNotDone)
			{
				return 1;
			}
			return 0;
		}

		//开始任务
		public static int StartDownloadApp(string names)
		{
			Console.WriteLine("StartDownloadApp==>" + names);
			if (CheckNotDone)
			{
				return 1;
			}
			if (string.IsNullOrEmpty(names))
			{
				return 2;
			}
			// Names are split on commas without trimming, so "a, b" queues "a" and " b".
			PlugManager.GetInstance().StartAppDownload(names.Split(','));
			return 0;
		}

		//恢复任务
		public static int ResumeDownloadApp()
		{
			if (CheckNotDone)
			{
				return 1;
			}
			return PlugManager.GetInstance().ResumeAppTask();
		}


		//杀进程
		public static int KillWorks()
		{
			if (CheckNotDone)
			{
				return 1;
			}
			PlugManager.GetInstance().DealKill();
			CheckNotDone = true;
			return 0;
		}


		public static int AbortAndDelAll()
		{
			if (CheckNotDone)
			{
				return 1;
			}
			PlugManager.GetInstance().DealAllFiles();
			return 0;
		}


		public static List<AppInfoForPipe> GetRunTaskData()
		{
			return PlugManager.GetInstance().GetRunTaskData();
		}

		public static string GetTheAppPath(string name)
		{
			return PlugManager.GetInstance().GetTheAppPath(name);
		}
	}
}
