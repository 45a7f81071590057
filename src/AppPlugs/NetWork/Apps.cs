/*
 * Blocking wrappers around the server calls. Each one builds a request object, serializes it with
 * StringUtils.ObjectToJson, runs the NetWorks call through Task.Run and waits for it, so the
 * caller's thread blocks until the reply arrives. A request that throws surfaces from Wait as an
 * AggregateException. The DataContract classes below fix the JSON field names of those requests
 * and replies.
 */
using AppPlug;
using AppPlugs.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace AppPlugs.NetWork
{
    class Apps
    {
        /// <summary>
        /// PlugManager.StartAppDownload uses this to resolve package names. It returns null when
        /// the call yields nothing, and the caller treats that the same as an empty list.
        /// </summary>
        public static List<AppInfo> SearchAppBy(string[] appNames)
        {
            Console.WriteLine("获取应用下载信息==>");
            var appSearch = new AppSearchReq { packageNames = appNames };
            var searchJson = StringUtils.ObjectToJson(appSearch);
            var searchTask = Task.Run(() =>
            {
                return NetWorks.CreateTheNetArrTask<AppInfo>("app/silentList", searchJson);
            });
            searchTask.Wait();
            if (searchTask.Result != null)
            {
                return searchTask.Result;
            }
            return null;
        }

        /// <summary>
        /// type is 2 for an update and 1 otherwise, and the reply is discarded.
        /// </summary>
        public static void ReportDownload(int appId, bool update)
        {
            var appVal = new AppReportReq { appId = appId, type = update ? 2 : 1 };
            var valJson = StringUtils.ObjectToJson(appVal);
            Task.Run(() =>
            {
                return NetWorks.CreateTheNetTask<AppInfoRespond>("sts/appDownload", valJson);
            }).Wait();
        }

        /// <summary>
        /// Same request shape as ReportDownload, sent to the install endpoint.
        /// </summary>
        public static void ReportInstalled(int appId, bool update)
        {
            var appVal = new AppReportReq { appId = appId, type = update ? 2 : 1 };
            var valJson = StringUtils.ObjectToJson(appVal);
            Task.Run(() =>
            {
                return NetWorks.CreateTheNetTask<AppInfoRespond>("sts/appInstall", valJson);
            }).Wait();
        }

        //询价接口
        public static AppDownloadRes GetTheAppDownInfo(long appId)
        {
            var appVal = new AppDownloadReq { appId = appId };
            var valJson = StringUtils.ObjectToJson(appVal);
            var searchTask = Task.Run(() =>
            {
                return NetWorks.CreateTheNetTask<AppDownloadRes>("app/getAppDownload", valJson);
            });
            searchTask.Wait();
            return searchTask.Result;
        }

        //曝光接口
        public static string AppExposure(long appId)
        {
            var appVal = new AppDownloadReq { appId = appId };
            var valJson = StringUtils.ObjectToJson(appVal);
            var searchTask = Task.Run(() =>
            {
                return NetWorks.CreateTheNetTask<string>("sts/appExposure", valJson);
            });
            searchTask.Wait();
            return searchTask.Result;
        }
    }

    public class AppInfoRes
    {
        // 应用包名
        public string packageName { get; set; }
        // 应用当前VersionName,没有写空
        public string versionNo { get; set; }
        //应用下载地址,没有写空
        public string location { get; set; }
    }

    /// <summary>
    /// Serialized with a single packageNames array, the body sent to app/silentList.
    /// </summary>
    [DataContract]
    public class AppSearchReq
    {
        [DataMember(Name = "packageNames")]
        public string[] packageNames;
    }

    [DataContract]
    public class AppInfoRespond
    {
        [DataMember(Name = "list")]
        public List<AppInfo> list { get; set; }
    }

    [DataContract]
    public class AppDetailReq
    {
        [DataMember(Name = "appId")]
        public int appId;
    }


    [DataContract]
    public class AppReportReq
    {
        [DataMember(Name = "appId")]
        public int appId;

        [DataMember(Name = "type")]
        public int type;
    }

    /// <summary>
    /// appId is a long here but an int in AppReportReq and AppDetailReq.
    /// </summary>
    [DataContract]
    public class AppDownloadReq
    {
        [DataMember(Name = "appId")]
        public long appId { get; set; }
    }

    /// <summary>
    /// Reply of app/getAppDownload; each DataMember name must match the key the server sends.
    /// </summary>
    [DataContract]
    public class AppDownloadRes
    {
        [DataMember(Name = "appId")]
        public long appId { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string downloadUrl { get; set; }

        [DataMember(Name = "providerAppId")]
        public string providerAppId { get; set; }

        [DataMember(Name = "fileName")]
        public string fileName { get; set; }
    }

    [DataContract]
    public class AppInfoMap
    {
        [DataMember(Name = "localName")]
        public string localName { get; set; }

        [DataMember(Name = "packageName")]
        public string packageName { get; set; }

        [DataMember(Name = "menuName")]
        public string menuName { get; set; }
    }
}
