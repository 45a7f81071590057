/*
 * Declares the stdcall, ANSI-marshalled delegate that carries download and install progress back
 * to the host.
 */
using System.Runtime.InteropServices;

namespace AppPlug
{
    public class InterFace
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void DownloadCallBack(string name, int process, int downPro, long peace, long size, long total, int state, int errorCode);
    }
}
