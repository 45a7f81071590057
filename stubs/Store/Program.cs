// Stand-in for the app store's server (stubs/Store), not the real store.
// Serves the calls that src/AppPlugs/NetWork/Apps.cs makes, on 127.0.0.1 and the port given on the command line,
// from catalog.json beside it (or the file given after the port); a catalog app's file is sent from its own download url.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Store
{
    [DataContract]
    class CatalogApp
    {
        [DataMember(Name = "appId")] public int appId;
        [DataMember(Name = "appName")] public string appName;
        [DataMember(Name = "versionNo")] public string versionNo;
        [DataMember(Name = "file")] public string file;
        //每秒发送的字节数，0为不限速
        [DataMember(Name = "rate")] public int rate;
    }

    [DataContract]
    class StoreApp
    {
        [DataMember(Name = "appId")] public int appId;
        [DataMember(Name = "appName")] public string appName;
        [DataMember(Name = "versionNo")] public string versionNo;
        [DataMember(Name = "downloadUrl")] public string downloadUrl;
        [DataMember(Name = "size")] public long size;
    }

    [DataContract]
    class StoreReq
    {
        [DataMember(Name = "packageNames")] public string[] packageNames;
        [DataMember(Name = "appId")] public int appId;
        [DataMember(Name = "type")] public int type;
    }

    [DataContract]
    class StoreRes<T>
    {
        [DataMember(Name = "code")] public int code;
        [DataMember(Name = "data")] public T data;
        [DataMember(Name = "msg")] public string msg;
    }

    class Program
    {
        const string API = "/as-service/as1.0/app/";
        const string DOWNLOAD = "/as-service/download/";
        static string BaseUrl;
        static List<CatalogApp> Catalog;

        static void Main(string[] args)
        {
            BaseUrl = "http://127.0.0.1:" + int.Parse(args[0]);
            string catalogPath = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json");
            using (var stream = File.OpenRead(catalogPath))
            {
                Catalog = (List<CatalogApp>)new DataContractJsonSerializer(typeof(List<CatalogApp>)).ReadObject(stream);
            }
            foreach (var app in Catalog)
            {
                app.file = Path.Combine(Path.GetDirectoryName(catalogPath), app.file);
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            Console.WriteLine("Store listening on " + BaseUrl);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (path.StartsWith(DOWNLOAD))
                {
                    SendFile(context, Catalog.Find(a => DOWNLOAD + a.appId == path));
                    return;
                }
                var req = (StoreReq)new DataContractJsonSerializer(typeof(StoreReq)).ReadObject(context.Request.InputStream);
                switch (path.StartsWith(API) ? path.Substring(API.Length) : path)
                {
                    case "app/silentList":
                        var apps = new List<StoreApp>();
                        foreach (var app in Catalog)
                        {
                            if (Array.IndexOf(req.packageNames ?? new string[0], app.appName) >= 0)
                            {
                                apps.Add(new StoreApp { appId = app.appId, appName = app.appName, versionNo = app.versionNo, downloadUrl = BaseUrl + DOWNLOAD + app.appId, size = new FileInfo(app.file).Length });
                            }
                        }
                        Console.WriteLine("silentList " + string.Join(",", req.packageNames ?? new string[0]) + " => " + apps.Count);
                        SendJson(context, new StoreRes<List<StoreApp>> { code = 0, data = apps });
                        break;
                    case "sts/appExposure":
                        Console.WriteLine("appExposure appId=" + req.appId);
                        SendJson(context, new StoreRes<string> { code = 0 });
                        break;
                    case "sts/appDownload":
                    case "sts/appInstall":
                        Console.WriteLine(path.Substring(path.LastIndexOf('/') + 1) + " appId=" + req.appId + " type=" + req.type);
                        SendJson(context, new StoreRes<string> { code = 0 });
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        SendJson(context, new StoreRes<string> { code = 404, msg = "not found" });
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(path + " " + e.Message);
                context.Response.Abort();
            }
        }

        static void SendJson<T>(HttpListenerContext context, StoreRes<T> res)
        {
            var stream = new MemoryStream();
            new DataContractJsonSerializer(typeof(StoreRes<T>)).WriteObject(stream, res);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = stream.Length;
            context.Response.OutputStream.Write(stream.ToArray(), 0, (int)stream.Length);
            context.Response.Close();
        }

        static void SendFile(HttpListenerContext context, CatalogApp app)
        {
            var response = context.Response;
            if (app == null)
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            byte[] data = File.ReadAllBytes(app.file);
            long from = 0;
            string range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                // Only the start of the Range header is read. A bytes=a-b range still gets the
                // file from a to its end, where HTTP would stop at b.
                from = long.Parse(range.Substring(6).Split('-')[0]);
                if (from >= data.Length)
                {
                    response.StatusCode = 416;
                    response.Close();
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
            }
            Console.WriteLine("download " + app.appName + " from " + from);
            response.ContentType = "application/octet-stream";
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(app.file) + "\"");
            response.ContentLength64 = data.Length - from;
            int chunk = app.rate > 0 ? 1024 : data.Length;
            for (long i = from; i < data.Length; i += chunk)
            {
                response.OutputStream.Write(data, (int)i, (int)Math.Min(chunk, data.Length - i));
                if (app.rate > 0)
                {
                    response.OutputStream.Flush();
                    Thread.Sleep(1000 * chunk / app.rate);
                }
            }
            response.Close();
        }
    }
}
