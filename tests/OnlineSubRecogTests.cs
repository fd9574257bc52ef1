/*
 * Feeds OnlineSubRecog synthetic PCM made of silent and constant-level stretches. The tests check
 * segment times, recognised and translated text, text filtering and restart timing. Frames builds
 * the 0.1 s frames from (seconds, level) pairs. The assembly attribute runs all tests in this
 * assembly one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weldania.Video.Subtitles.SubRecog.Tests
{
    public class OnlineSubRecogTests
    {
        /// <summary>
        /// Sample value used for loud speech.
        /// </summary>
        const short Loud = 8000;

        /// <summary>
        /// 16kHz 16bit PCM in 0.1 s frames, each part a length in seconds and a steady sample value.
        /// </summary>
        static List<byte[]> Frames(params (double Seconds, short Level)[] parts)
        {
            var frames = new List<byte[]>();
            foreach (var part in parts)
            {
                // Frame count is seconds times ten, rounded; 1.2 s gives 12 frames. Each frame
                // holds 1600 samples of 2 bytes, written in native byte order.
                for (int f = 0; f < (int)Math.Round(part.Seconds * 10); f++)
                {
                    var frm = new byte[3200];
                    for (int i = 0; i < 1600; i++)
                    {
                        BitConverter.TryWriteBytes(new Span<byte>(frm, i * 2, 2), part.Level);
                    }
                    frames.Add(frm);
                }
            }
            return frames;
        }

        [Fact]
        public void FilterTextRecognized()
        {
            // Spaces and a trailing punctuation mark are stripped, and a repeated final mark keeps
            // one copy. A single character plus punctuation becomes empty, inner commas stay, and
            // null passes through as null.
            Assert.Equal("你好", OnlineSubRecog.FilterTextRecognized("你好。"));
            Assert.Equal("hello", OnlineSubRecog.FilterTextRecognized(" hello. "));
            Assert.Equal("a,b", OnlineSubRecog.FilterTextRecognized("a,b,"));
            Assert.Equal("hi!", OnlineSubRecog.FilterTextRecognized("hi!!"));
            Assert.Equal("好啊", OnlineSubRecog.FilterTextRecognized("好啊！"));
            Assert.Equal(string.Empty, OnlineSubRecog.FilterTextRecognized(" 好！ "));
            Assert.Null(OnlineSubRecog.FilterTextRecognized(null));
            Assert.Equal(string.Empty, OnlineSubRecog.FilterTextRecognized(string.Empty));
        }

        [Theory]
        [InlineData("CN", "zh speech", "en: zh speech")]
        [InlineData("EN", "en speech", "zh: en speech")]
        public void SubtitlesFromStream(string langFrom, string text, string translated)
        {
            var recog = new OnlineSubRecog(langFrom);
            var detected = new List<OnlineSubRecog.SubtitleInfo>();
            var translatedSubs = new List<OnlineSubRecog.SubtitleInfo>();
            recog.OnDetect = sub => detected.Add(sub);
            recog.OnTranslate = sub => { lock (translatedSubs) translatedSubs.Add(sub); };
            recog.Start();
            try
            {
                // Loud stretches run 0.5–1.7 s and 2.8–3.8 s, separated by 1.1 s of silence and
                // followed by 1.5 s of silence.
                foreach (var frm in Frames((0.5, 0), (1.2, Loud), (1.1, 0), (1, Loud), (1.5, 0)))
                {
                    recog.Receive(frm);
                }
                // The list is locked because OnTranslate may be called from another thread; the
                // wait succeeds only once both subtitles have been translated.
                Assert.True(SpinWait.SpinUntil(() => { lock (translatedSubs) return translatedSubs.Count == 2; }, 20000));
            }
            finally
            {
                recog.Stop();
            }
            // Translations can arrive in any order, so they are sorted by start before being
            // compared with the list in detection order.
            translatedSubs.Sort((a, b) => a.Start.CompareTo(b.Start));
            Assert.Equal(detected, translatedSubs);
            // Reported times are the raw loud span. The clip sent for recognition is longer: 1.2 s
            // + 0.2 s + 0.5 s gives the 1900 ms in the text, and the second clip gives 1.0 + 0.2 +
            // 0.5 = 1700 ms.
            Assert.Equal(0.5, detected[0].Start, 3);
            Assert.Equal(1.7, detected[0].End, 3);
            // 前后各扩展 0.2 s 和 0.5 s
            Assert.Equal(text + " 1900 ms", detected[0].Text);
            Assert.Equal(translated + " 1900 ms", detected[0].TextTranslated);
            Assert.Equal(2.8, detected[1].Start, 3);
            Assert.Equal(3.8, detected[1].End, 3);
            Assert.Equal(text + " 1700 ms", detected[1].Text);
            Assert.Equal(translated + " 1700 ms", detected[1].TextTranslated);
        }

        [Fact]
        public void SegmentationRules()
        {
            // Receive is called without Start, and the assertions follow the loop with no wait, so
            // detection must fire during Receive.
            var recog = new OnlineSubRecog("CN");
            var detected = new List<OnlineSubRecog.SubtitleInfo>();
            recog.OnDetect = sub => detected.Add(sub);
            // 短停顿不切分, 长停顿切分; 刚过阈值的轻声也是语音; 超过10秒的响声被切开
            foreach (var frm in Frames((1, 0), (0.5, Loud), (0.3, 0), (0.4, -82), (0.8, 0), (10.5, Loud), (1.5, 0)))
            {
                recog.Receive(frm);
            }
            // First segment: sound 1.0–1.5 s, a 0.3 s pause, then quiet -82 sound up to 2.2 s, all
            // merged. Second segment: the 10.5 s loud stretch from 3.0 s, cut at 13.1 s. Third
            // segment: the remainder, 13.0–13.5 s, which overlaps the second by 0.1 s.
            Assert.Equal(3, detected.Count);
            Assert.Equal(1.0, detected[0].Start, 3);
            Assert.Equal(2.2, detected[0].End, 3);
            Assert.Equal(3.0, detected[1].Start, 3);
            Assert.Equal(13.1, detected[1].End, 3);
            Assert.Equal(13.0, detected[2].Start, 3);
            Assert.Equal(13.5, detected[2].End, 3);

            // 停止后重新开始, 新的声音接在已接收的声音之后
            recog.Stop();
            // The first pass received 150 frames, 15.0 s of audio, so the new 1 s loud stretch is
            // expected at 15.0–16.0 s.
            recog.Start();
            try
            {
                foreach (var frm in Frames((1, Loud), (1, 0)))
                {
                    recog.Receive(frm);
                }
            }
            finally
            {
                recog.Stop();
            }
            Assert.Equal(4, detected.Count);
            Assert.Equal(15.0, detected[3].Start, 3);
            Assert.Equal(16.0, detected[3].End, 3);
        }
    }
}
