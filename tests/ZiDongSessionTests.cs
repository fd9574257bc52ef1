/*
 * Exercises ZiDongSession recognition of 1 s and 0.1 s PCM, translation in both directions, null
 * for an unknown mode, and the Get/Put/ClearCache session cache.
 */
using Xunit;

namespace Weldania.Video.Subtitles.SubRecog.Tests
{
    public class ZiDongSessionTests
    {
        [Fact]
        public void RecogAndTranslate()
        {
            ZiDongSession.ClearCache();
            var session = ZiDongSession.Get();
            var voiced = new byte[32000];
            // A single non-zero byte yields a result for the 32000-byte clip, while 3200 zero
            // bytes give an empty string.
            voiced[100] = 1;
            Assert.Equal("en speech 1000 ms", session.Recog(voiced, "EN"));
            Assert.Equal(string.Empty, session.Recog(new byte[3200], "CN"));
            // The expected output keeps only 你好 and a from the input.
            Assert.Equal("en: 你好a", session.Translate("你好HOOK!!。a;b", ZiDongSession.STC_LANG_CHEN));
            Assert.Equal("zh: hello", session.Translate("hello", ZiDongSession.STC_LANG_ENCH));
            Assert.Null(session.Translate("hello", 99));

            // 放回后再取到的是同一个会话, 清空后是新的
            ZiDongSession.Put(session);
            Assert.Same(session, ZiDongSession.Get());
            ZiDongSession.Put(session);
            ZiDongSession.ClearCache();
            Assert.NotSame(session, ZiDongSession.Get());
        }
    }
}
