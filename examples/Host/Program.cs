// The example host: does the host program's part. It starts AppPlug with a callback that prints each call,
// and calls one Work method for each command read from standard input.
using AppPlug;
using AppPlugs.Utils;
using System;

namespace Host
{
    class Program
    {
        static void CallBack(string name, int process, int downPro, long peace, long size, long total, int state, int errorCode)
        {
            Console.WriteLine("callback name=" + name + " process=" + process + " downPro=" + downPro + " peace=" + peace
                + " size=" + size + " total=" + total + " state=" + state + " errorCode=" + errorCode);
        }

        static void Main()
        {
            Console.WriteLine("commands: start, download A,B, resume, tasks, path NAME, abort, kill, quit");
            string line;
            // ReadLine gives null at the end of input, which ends the loop in the same way as
            // quit.
            while ((line = Console.ReadLine()) != null)
            {
                // A split count of 2 keeps everything after the first space as one argument, so
                // "download A,B" passes "A,B"; with no space, arg is "".
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                string arg = parts.Length > 1 ? parts[1] : "";
                switch (parts[0])
                {
                    // Start gets empty strings for its first two parameters, and CallBack is the
                    // method that prints each call.
                    case "start": Console.WriteLine("> " + Work.Start("", "", CallBack)); break;
                    case "download": Console.WriteLine("> " + Work.StartDownloadApp(arg)); break;
                    case "resume": Console.WriteLine("> " + Work.ResumeDownloadApp()); break;
                    // The task list is printed as JSON through StringUtils.ObjectToJson.
                    case "tasks": Console.WriteLine("> " + StringUtils.ObjectToJson(Work.GetRunTaskData())); break;
                    case "path": Console.WriteLine("> " + Work.GetTheAppPath(arg)); break;
                    case "abort": Console.WriteLine("> " + Work.AbortAndDelAll()); break;
                    case "kill": Console.WriteLine("> " + Work.KillWorks()); break;
                    case "quit": return;
                    // A blank or all-space line trims to an empty command and is skipped silently.
                    case "": break;
                    default: Console.WriteLine("> unknown command"); break;
                }
            }
        }
    }
}
