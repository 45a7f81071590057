/*
 * Downloads one URL on a background thread into path + ".tmp" and renames that file to path only
 * when the body has fully arrived. It resumes a leftover tmp with an HTTP Range request. Progress,
 * completion and failure go to the two delegates given to the constructor, and a failure shows up
 * as a progress call with -100 for size, percent and speed. A pause sets a volatile flag that the
 * worker checks and aborts the request the worker created. The static TASKCOUNT counts workers
 * across all instances, and GetTheTargetRealType guesses a file extension from a response on its
 * own.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Threading;

namespace AppPlugs.Utils
{
    class FileDownTask
    {
        //正在下载的任务数
        public static int TASKCOUNT = 0;

        public delegate void DownloadComplete(string tag, string path);
        public delegate void DownloadProgress(string tag, long size, int percent, long peace);

        public string tag;
        public string fileTmpPath;
        private readonly DownloadComplete completeCallBack;
        private readonly DownloadProgress progressCallBack;
        /// <summary>
        /// Written by PauseDownload on the caller's thread and read by the worker in its loop,
        /// hence volatile.
        /// </summary>
        private volatile bool isStop = false;
        private HttpWebRequest request;

        public FileDownTask(string tag, DownloadComplete complete, DownloadProgress progress)
        {
            this.tag = tag;
            completeCallBack = complete;
            progressCallBack = progress;
        }

        public string GetTheTaskTag()
        {
            return tag;
        }

        //reDownload为false时续传已有的.tmp文件
        public void DownloadFile(string url, string path, bool reDownload)
        {
            fileTmpPath = path + ".tmp";
            if (reDownload)
            {
                // Deleting the old tmp means DownloadThread finds no bytes and asks for the whole
                // file.
                Files.DelFile(fileTmpPath);
            }
            Interlocked.Increment(ref TASKCOUNT);
            new Thread(delegate ()
            {
                try
                {
                    DownloadThread(url, path);
                }
                catch (Exception e)
                {
                    // Aborting the request makes the worker throw. That exception is swallowed
                    // when isStop is set, so a pause is not reported as a failure.
                    if (!isStop)
                    {
                        Console.WriteLine("下载失败==>" + tag + " " + e.Message);
                        // The complete callback is not called on failure; this -100 triple is the
                        // only signal.
                        progressCallBack(tag, -100, -100, -100);
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref TASKCOUNT);
                }
            })
            { IsBackground = true, Name = "FileDownTask=>" + tag }.Start();
        }

        private void DownloadThread(string url, string path)
        {
            // For example, a 1000-byte tmp gives AddRange(1000), which asks for bytes 1000 to the
            // end.
            long hasSize = File.Exists(fileTmpPath) ? new FileInfo(fileTmpPath).Length : 0;
            request = (HttpWebRequest)WebRequest.Create(url);
            if (hasSize > 0)
            {
                request.AddRange(hasSize);
            }
            // request is assigned only on this thread, so a pause that came before it existed had
            // nothing to abort; this check stops the worker before anything is sent.
            if (isStop)
            {
                return;
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // A server that ignores Range answers 200 with the whole body. Resetting hasSize
                // makes the stream use Create, which truncates the tmp, instead of Append, so
                // bytes are not doubled.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    hasSize = 0;
                }
                // ContentLength is the length of this body only, e.g. 1000 kept plus 4000 sent
                // gives 5000. With no length header and nothing kept, size is -1, so percent stays
                // 0 and the length check below is skipped.
                long size = hasSize + response.ContentLength;
                using (Stream input = response.GetResponseStream())
                using (var output = new FileStream(fileTmpPath, hasSize > 0 ? FileMode.Append : FileMode.Create))
                {
                    byte[] buffer = new byte[64 * 1024];
                    DateTime lastTime = DateTime.Now;
                    long lastSize = hasSize;
                    int lastPercent = -1;
                    int read;
                    while (!isStop && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        hasSize += read;
                        // Multiplying before dividing keeps whole percents: 2500 of 5000 gives 50.
                        int percent = size > 0 ? (int)(hasSize * 100 / size) : 0;
                        double seconds = (DateTime.Now - lastTime).TotalSeconds;
                        // Progress is reported when the whole percent changes or after at least a
                        // second, not after every 64 KB read.
                        if (percent != lastPercent || seconds >= 1)
                        {
                            // KB per second since the last report: 2,097,152 bytes over 2 seconds
                            // gives 2048 / 2 = 1024.
                            long peace = seconds > 0 ? (long)((hasSize - lastSize) / 1024 / seconds) : 0;
                            progressCallBack(tag, size, percent, peace);
                            lastPercent = percent;
                            lastTime = DateTime.Now;
                            lastSize = hasSize;
                        }
                    }
                }
                // A paused download keeps its tmp, so a later call with reDownload false resumes
                // it.
                if (isStop)
                {
                    return;
                }
                // A body that ended short throws, which the worker reports as -100, and the tmp
                // keeps what arrived.
                if (size > 0 && hasSize != size)
                {
                    throw new IOException("下载不完整");
                }
            }
            // File.Delete ignores a missing file, so an older file at path is replaced and a
            // missing one is not an error.
            File.Delete(path);
            File.Move(fileTmpPath, path);
            completeCallBack(tag, path);
        }

        public void PauseDownload()
        {
            isStop = true;
            request?.Abort();
        }

        /// <summary>
        /// Does only what a pause does; the tmp file is left on disk.
        /// </summary>
        public void AbortDownload()
        {
            PauseDownload();
        }

        //链接不显示文件类型时，从Content-Disposition或跳转后的地址取得
        public static string GetTheTargetRealType(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    string disposition = response.Headers["Content-Disposition"];
                    // The header's filename parameter gives the extension: attachment;
                    // filename="DemoSetup.msi" ends as "msi" once the dot is trimmed.
                    string fileName = string.IsNullOrEmpty(disposition) ? null : new ContentDisposition(disposition).FileName;
                    string type = Path.GetExtension(fileName ?? "").TrimStart('.');
                    if (string.IsNullOrEmpty(type))
                    {
                        // ResponseUri is the address after any redirects.
                        type = Path.GetExtension(response.ResponseUri.AbsolutePath).TrimStart('.');
                    }
                    if (!string.IsNullOrEmpty(type))
                    {
                        return type;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("GetTheTargetRealType==>" + e.Message);
            }
            // Returned when neither source gives an extension or when the request throws.
            return "exe";
        }
    }
}
