/*
 * Pairs a background Thread, named after its app, with that app's installer path so AppDownload
 * can find it by name; Abort ignores any exception that Thread.Abort throws.
 */
using System.Threading;

namespace AppPlugs.Utils
{
    public class InsThread
    {
        public Thread Thread;
        public string FilePath;
        public string Name;


        public InsThread(string name, string path, ThreadStart start)
        {
            this.Thread = new Thread(start);

            this.Name = name;
            this.FilePath = path;
            this.Thread.IsBackground = true;
            this.Thread.Name = name;
        }
        public void Start()
        {
            Thread.Start();
        }
        public void Abort()
        {
            try
            {
                Thread.Abort();
            }
            catch
            {

            }
        }
    }
}
