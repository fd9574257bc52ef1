/*
 * Wraps a native speech recognition and translation library behind pooled session objects. Get
 * hands out a cached session or a new one, Put returns it to the pool, and each session sets up
 * its native handle on first use. Recog pushes a whole audio clip and then waits up to 30 s for
 * the native callback to report text. Translate is a single synchronous call into a 1024-byte
 * buffer whose output is trimmed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Weldania.Video.Subtitles.SubRecog
{
    /// <summary>
    /// The signature the native library calls back with; OnStcCallback matches it.
    /// </summary>
    public delegate int EventDelegate(IntPtr pCustumId, IntPtr hSession, int msgtype, IntPtr pMsg, int nMsgLen);

    public class ZiDongSession
    {
        /// <summary>
        /// IsRecoging and Result are written by the native callback and read by Recog's wait loop.
        /// They belong to one instance, so each session serves one Recog at a time, which the pool
        /// arranges.
        /// </summary>
        private bool IsRecoging;
        private bool Inited;
        private string Result;
        private IntPtr Session;

        static object SyncRoot = new object();

        /// <summary>
        /// Idle sessions; Get removes the one it returns, so no two callers hold the same session.
        /// </summary>
        static List<ZiDongSession> _cache = new List<ZiDongSession>();

        public static int STC_LANG_MANDARIN = 1;		// For SRC
        public static int STC_LANG_ENGLISH = 2;		// For SRC
        public static int STC_GENDER_DEFAULT = 0;
        public static int STC_GENDER_MALE = 1;
        public static int STC_GENDER_FEMALE = 2;
        public static int STC_RECOMODE_DEFAULT = 0;
        public static int STC_RECOMODE_INSTANT = 1;
        public static int STC_RECOMODE_INSTANT2 = 2;
        public static int STC_CBMSG_RECO_RESULT = 1;
        public static int STC_CBMSG_RECO_PARTIAL_RESULT = 2;
        /// <summary>
        /// Translation direction codes, passed as nInOutLang to STC_TranslateSentence.
        /// </summary>
        public static int STC_LANG_CHEN = 11;
        public static int STC_LANG_ENCH = 12;

        #region SimuTalk dll

        [DllImport("SimuTalk.dll")]
        private static extern int STC_Init(IntPtr param, int paramLen);
        [DllImport("SimuTalk.dll")]
        private static extern int STC_SetUserId(IntPtr session,
                                       [MarshalAs(UnmanagedType.LPStr)] String userId);

        [DllImport("SimuTalk.dll")]
        private static extern int STC_SetCallbackHandler(IntPtr session, [MarshalAs(UnmanagedType.FunctionPtr)]EventDelegate func, IntPtr pCustumId);

        [DllImport("SimuTalk.dll")]
        private static extern int STC_StartSession(IntPtr pSession);

        //STC_StopSession
        [DllImport("SimuTalk.dll")]
        private static extern int STC_StopSession(IntPtr pSession);


        [DllImport("SimuTalk.dll")]
        private static extern int STC_BeginReco(IntPtr session, int lang, int gender, int mode);

        [DllImport("SimuTalk.dll")]
        private static extern int STC_EndReco(IntPtr session);

        [DllImport("SimuTalk.dll")]
        private static extern int STC_InputWave(IntPtr session, IntPtr data,
                                   int length, int end);


        [DllImport("SimuTalk.dll")]
        private static extern int STC_TranslateSentence(IntPtr session, IntPtr pInText, int nInOutLang, IntPtr pOutText, int nOutBuffLen);
        #endregion

        /// <summary>
        /// Returns the first idle session or a new one; the caller owns it until it calls Put.
        /// </summary>
        public static ZiDongSession Get()
        {
            lock (SyncRoot)
            {

                if (_cache.Count == 0)
                {
                    _cache.Add(new ZiDongSession());
                }
                var rtv = _cache[0];
                _cache.RemoveAt(0);
                return rtv;
            }
        }

        public static void Put(ZiDongSession session)
        {
            if (session != null)
            {
                lock (SyncRoot)
                {
                    _cache.Add(session);
                }
            }
        }

        /// <summary>
        /// Drops only the pool's references; sessions already handed out are not affected.
        /// </summary>
        public static void ClearCache()
        {
            lock (SyncRoot)
            {
                _cache.Clear();
            }
        }

        private ZiDongSession()
        {

        }

        /// <summary>
        /// Inited is set before any native call, so a failed init is not retried and Session stays
        /// IntPtr.Zero. The handle is a pointer-sized unmanaged block from AllocSessionId.
        /// StartSession and SetUserId receive the address of the local that holds it, while
        /// callback registration and later calls use the block itself.
        /// </summary>
        private void InitSession()
        {
            if (!Inited)
            {
                Inited = true;
                int rtv = 0;
                IntPtr pSession = AllocSessionId();
                unsafe
                {
                    IntPtr p = (IntPtr)(&pSession);
                    rtv = STC_Init(IntPtr.Zero, 0);
                    if (rtv != 0)
                    {
                        // A nonzero STC_Init result, and likewise a nonzero callback registration
                        // result, returns early before Session is set.
                        return;
                    }
                    rtv = STC_StartSession(p);
                    STC_SetUserId(p, "ExampleUser_SR_MT");
                    rtv = RegCallback(pSession);
                    if (rtv != 0)
                    {
                        return;
                    }
                    Session = pSession;
                }
            }
        }

        /// <summary>
        /// A lang of "CN" selects Mandarin and any other value selects English. The whole clip goes
        /// in with the end flag set. The loop then polls every 300 ms for up to 100 rounds (30 s)
        /// until OnStcCallback clears IsRecoging. On timeout, Result is whatever was last set, or
        /// empty if nothing arrived.
        /// </summary>
        public unsafe string Recog(byte[] data, string lang)
        {
            //初始化Session
            InitSession();

            //本地变量重新设置
            Result = string.Empty;
            IsRecoging = true;

            //开始识别
            STC_BeginReco(Session, lang == "CN" ? STC_LANG_MANDARIN : STC_LANG_ENGLISH, STC_GENDER_DEFAULT, STC_RECOMODE_DEFAULT);
            //推送数据
            fixed (byte* b = data)
            {
                IntPtr pBuff = (IntPtr)b;
                STC_InputWave(Session, pBuff, data.Length, 1);
            }

            for (int i = 0; i < 100; i++)
            {
                if (!IsRecoging) break;
                Thread.Sleep(300);
            }
            IsRecoging = false;
            STC_EndReco(Session);
            return Result;
        }

        /// <summary>
        /// Marshals the input as an ANSI string and reads ANSI output from a 1024-byte buffer; a
        /// nonzero error code returns null. On success the listed marker strings and every '。' are
        /// removed, and only the part before the first ';' is kept.
        /// </summary>
        public unsafe string Translate(string txt, int nInOutLang)
        {
            //初始化Session
            InitSession();

            //开始翻译
            IntPtr pTxt = Marshal.StringToHGlobalAnsi(txt);
            string rtv = null;

            Byte[] outbytes = new byte[1024];
            fixed (byte* b = outbytes)
            {
                IntPtr pOut = (IntPtr)b;
                int err = STC_TranslateSentence(Session, pTxt, nInOutLang, pOut, 1024);
                if (err == 0)
                {
                    rtv = Marshal.PtrToStringAnsi(pOut);
                }
            }
            Marshal.FreeHGlobal(pTxt);

            if (rtv != null)
            {
                rtv = rtv.Replace("HOOK!!！", "");
                rtv = rtv.Replace("HOOK!!", "");
                rtv = rtv.Replace("。", "");
            }
            
            if (rtv != null && rtv.Contains(";"))
            {
                var tmp = rtv.Split(new char[1] { ';' });
                if (tmp.Length > 0)
                {
                    rtv = tmp[0];
                }
            }

            return rtv;
        }

        //注册回调方法
        private int RegCallback(IntPtr session)
        {
            // Stored in static fields and pinned by a handle so the garbage collector keeps the
            // delegate alive for native calls; a later session replaces them, and the lock keeps
            // sessions starting at once from registering each other's delegate.
            lock (SyncRoot)
            {
                _nativeCallback = new EventDelegate(OnStcCallback);
                _delegateHandle = GCHandle.Alloc(_nativeCallback);
                // A later session replaces the static delegate, so native calls are routed to the
                // newest registered session's OnStcCallback.
                return STC_SetCallbackHandler(session, _nativeCallback, IntPtr.Zero);
            }
        }
        //回调
        private int OnStcCallback(IntPtr pCustumId,
        IntPtr hSession, int msgtype, IntPtr pMsg, int nMsgLen)
        {
            // A partial result ends Recog's wait just as a final one does, so the returned text
            // may be partial. An empty partial message is ignored, while an empty final one sets
            // Result to empty.
            if (msgtype == STC_CBMSG_RECO_PARTIAL_RESULT) // Partial Result
            {
                if (nMsgLen > 0)
                {
                    string s = Marshal.PtrToStringAnsi(pMsg);
                    IsRecoging = false;
                    Result = s;
                }
            }
            else if (msgtype == STC_CBMSG_RECO_RESULT) // Result
            {
                if (nMsgLen > 0)
                {
                    string s = Marshal.PtrToStringAnsi(pMsg);
                    IsRecoging = false;
                    Result = s;
                }
                else
                {
                    IsRecoging = false;
                    Result = string.Empty;
                }
            }
            return 0;
        }


        static unsafe IntPtr AllocSessionId()
        {
            return Marshal.AllocHGlobal(sizeof(IntPtr));
        }
        static GCHandle _delegateHandle;
        static EventDelegate _nativeCallback;
    }
}
