/*
 * Runs one XunfeiRecog session. A non-final write of a 16000-byte buffer gives no result and
 * status 2. The final write gives text and status 5. The test then ends the session and exits,
 * freeing all unmanaged memory in finally.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace Weldania.Video.Subtitles.SubRecog.Tests
{
    public class XunfeiRecogTests
    {
        [Fact]
        public void RecogClip()
        {
            IntPtr configs = Marshal.StringToHGlobalAnsi("appid = test");
            IntPtr param = Marshal.StringToHGlobalAnsi("sub = iat, aue = raw, sample_rate = 16000");
            // Three int slots: offset 0 is read back as the status after SessionBegin and
            // GetResult, while offsets 4 and 8 take the other outputs.
            IntPtr status = Marshal.AllocHGlobal(sizeof(int) * 3);
            // The same buffer is written twice, 32000 bytes in all, which at 16 kHz 16-bit is the
            // 1000 ms in the result.
            IntPtr pcm = Marshal.AllocHGlobal(16000);
            try
            {
                Assert.Equal(0, XunfeiRecog.Init(configs));
                IntPtr sessionId = XunfeiRecog.SessionBegin(IntPtr.Zero, param, status);
                Assert.Equal(0, Marshal.ReadInt32(status));

                // Mode 2 is a non-final block, so GetResult returns no pointer yet.
                Assert.Equal(0, XunfeiRecog.AudioWrite(sessionId, pcm, 16000, 2, status + 4, status + 8));
                Assert.Equal(IntPtr.Zero, XunfeiRecog.GetResult(sessionId, status, 0, status + 4));
                Assert.Equal(2, Marshal.ReadInt32(status));

                Assert.Equal(0, XunfeiRecog.AudioWrite(sessionId, pcm, 16000, 4, status + 4, status + 8));
                Assert.Equal("speech 1000 ms", Marshal.PtrToStringAnsi(XunfeiRecog.GetResult(sessionId, status, 0, status + 4)));
                Assert.Equal(5, Marshal.ReadInt32(status));

                Assert.Equal(0, XunfeiRecog.SessionEnd(sessionId, IntPtr.Zero));
                Assert.Equal(0, XunfeiRecog.Exit());
            }
            finally
            {
                Marshal.FreeHGlobal(configs);
                Marshal.FreeHGlobal(param);
                Marshal.FreeHGlobal(status);
                Marshal.FreeHGlobal(pcm);
            }
        }
    }
}
