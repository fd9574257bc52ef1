/*
 * Declares P/Invoke bindings into msc.dll for initialising and finishing, beginning and ending a
 * session, writing audio buffers and fetching results. Every string and buffer crosses the
 * boundary as a raw IntPtr, so callers must marshal and free them themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace Weldania.Video.Subtitles.SubRecog
{
    public class XunfeiRecog
    {
        [DllImport("msc.dll", EntryPoint = "QISRInit")]
        public static extern int Init(IntPtr pUserIdStr);

        [DllImport("msc.dll", EntryPoint = "QISRFini")]
        public static extern int Exit();

        [DllImport(@"msc.dll", EntryPoint = "QISRSessionBegin")]
        public static extern IntPtr SessionBegin(IntPtr grammerList, IntPtr param, IntPtr errorCode);

        [DllImport("msc.dll", EntryPoint = "QISRSessionEnd")]
        public static extern int SessionEnd(IntPtr sessionId, IntPtr hints);

        [DllImport(@"msc.dll", EntryPoint = "QISRAudioWrite")]
        public static extern int AudioWrite(IntPtr sessionId, IntPtr buff, uint length, int audioStatus, IntPtr epStatus, IntPtr recogStatus);

        [DllImport(@"msc.dll", EntryPoint = "QISRGetResult")]
        public static extern IntPtr GetResult(IntPtr sessionId, IntPtr rslt_status, int waitTime, IntPtr errorCode);
    }
}
