/*
 * Turns a stream of 16-bit PCM frames into timed speech segments and sends each one through
 * recognition and translation on background threads. Receive appends samples and sums their
 * loudness into 0.1 s buckets. DetectSubs then walks the complete buckets: a loud bucket opens a
 * segment, and a pause closes it, with the needed pause getting shorter as the segment grows.
 * AddSub cuts padded audio for each closed segment into a shared list. Two recogniser threads and
 * two translator threads, started by Start, claim items from that list through per-item busy
 * flags. Callbacks report each segment when it is detected, recognised and translated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Weldania.Video.Subtitles.SubRecog
{
    public class OnlineSubRecog
    {
        /// <summary>
        /// Monitor locks are reentrant, so FillAudioData can take SyncRoot again while it runs
        /// inside Receive on the same thread; a call from another thread waits until Receive
        /// finishes.
        /// </summary>
        private object SyncRoot = new object();
        private object AudioDataSyncRoot = new object();

        public double TotalTime;

        //采样位数
        private int _sampleSize;

        //采样率
        private int _sampleRate;

        //原始PCM数据 按1600的间隔组装
        List<Int16> _pcmData;

        //按1600的间隔组装后的波峰波谷高度
        List<double> _audioData;

        //上一个侦测到的语音片段的ID
        int _lastDetectIdx;

        //每秒钟的采集字节数
        double _bytesPerSecond;

        //已接受的最大时间
        double _audioDataTimeMax;

        //侦测阈值
        internal double Threshold = 0.0025;

        //侦测分段合并阈值
        internal double SplitTimeSpanMS = 500;

        //最前面扩展
        internal double HeadExtendMS = 200;

        //最后面扩展
        internal double TailExtendMS = 500;

        //是否已经停止
        private bool _stopped;

        //当前声音片段
        SubtitleInfo CurrentSub;

        //存放语音片段的列表 所有语音片段被切分完之后被放到此列表中
        //该列表会随新接收到的数据而递增
        List<SubtitleInfo> _subtitles;

        /// <summary>
        /// Called on a translator thread after TextTranslated is set; segments whose recognised
        /// text is empty never reach it.
        /// </summary>
        public Action<SubtitleInfo> OnTranslate
        {
            set;
            get;
        }

        /// <summary>
        /// Called on Receive's thread, while SyncRoot is held, once per closed segment after its
        /// SoundData is filled and before it is queued for recognition.
        /// </summary>
        public Action<SubtitleInfo> OnDetect
        {
            set;
            get;
        }

        /// <summary>
        /// Called on a recogniser thread with Text already passed through FilterTextRecognized, so
        /// Text may be empty.
        /// </summary>
        public Action<SubtitleInfo> OnRecog
        {
            set;
            get;
        }

        //源语言
        internal string LangFrom = "CN";

        /// <summary>
        /// Kept so that a later Start can abort these threads before it creates new ones.
        /// </summary>
        List<Thread> _translateThreads;

        List<Thread> _recogThreads;

        /// <summary>
        /// With the 16-bit, 16000 Hz defaults, _bytesPerSecond is 16 × 16000 / 8 = 32000, so a
        /// 3200-byte frame covers 0.1 s. Bucket and segment arithmetic uses a fixed 16000 samples
        /// per second, which makes each 1600-sample bucket 0.1 s.
        /// </summary>
        public OnlineSubRecog(string langFrom , int sampleSize = 16, int sampleRate = 16000)
        {
            this.LangFrom = langFrom;
            this._translateThreads = new List<Thread>();
            this._recogThreads = new List<Thread>();
            this._bytesPerSecond = sampleSize * sampleRate / 8;
            this._audioData = new List<double>();
            this._pcmData = new List<short>();
            this._subtitles = new List<SubtitleInfo>();
            this._sampleSize = sampleSize;
            this._sampleRate = sampleRate;

        }

        /// <summary>
        /// The frame's span starts at the previous end time, each new sample's time is checked
        /// against that span, and DetectSubs runs while SyncRoot is still held. Example: a first
        /// 3200-byte frame spans 0 to 0.1 s and adds samples 0 to 1599, which fills exactly bucket
        /// 0.
        /// </summary>
        public unsafe void Receive(byte[] frm)
        {
            lock (SyncRoot)
            {
                fixed (byte* b = frm)
                {
                    Int16* p = (Int16*)b;

                    //采样个数 一个16bit 2字节为一个采样
                    int sampleCount = frm.Length / 2;

                    //采样间隔
                    int sampleInterval = 1;

                    //本次接收到的采样数据的起始时间
                    double audioStartTime = _audioDataTimeMax;

                    //本次接收到的采样数据的结束时间
                    double audioEndTime = audioStartTime + frm.Length / _bytesPerSecond;

                    //记录本次采样已经结束
                    _audioDataTimeMax = audioEndTime;

                    // Adds one sample per pass until the next sample's time, count / 16000,
                    // reaches the frame's end time. With the default rates the computed offset
                    // equals the sample's position in the frame, so samples are copied in order.
                    while (true)
                    {
                        //将数据按采样间隔组织存储到_pcmData和_audioData列表中
                        double time = _pcmData.Count / 16000.0;
                        if (time >= audioEndTime) break;
                        int offsetIdx = 0;
                        // A sample time before this frame's start leaves offsetIdx at 0, and an
                        // index past the frame is clamped to its last sample, so every read stays
                        // inside frm.
                        if (time >= audioStartTime && time < audioEndTime)
                        {
                            offsetIdx = (int)Math.Round((time - audioStartTime) * this._sampleRate) * sampleInterval;
                        }
                        if (offsetIdx >= sampleCount)
                        {
                            offsetIdx = sampleCount - sampleInterval;
                        }
                        Int16 val = p[offsetIdx];
                        // idx is the 0.1 s bucket this sample falls in; sample 1600 starts bucket
                        // 1.
                        int idx = _pcmData.Count / 1600;
                        _pcmData.Add(val);
                        lock (AudioDataSyncRoot)
                        {
                            if (idx < _audioData.Count)
                            {
                                // Each bucket ends up as its mean absolute amplitude scaled to
                                // 0..1. For example, 1600 samples of magnitude 3277 sum to about
                                // 0.1, and the default Threshold of 0.0025 matches a mean
                                // magnitude near 82.
                                _audioData[idx] = _audioData[idx] + Math.Abs(val * (1.0 / 32767.0 / 1600.0));
                            }
                            else
                            {
                                // The first sample of a bucket starts the sum as an absolute value too.
                                _audioData.Add(Math.Abs(val * (1.0 / 32767.0 / 1600.0)));
                            }
                        }
                    }
                }
                //侦测语音片段
                DetectSubs();
            }
        }

        /// <summary>
        /// 侦测语音片段
        /// </summary>
        /// <param name="finished"></param>
        void DetectSubs(bool finished = false)
        {
            // Waits until at least 10 buckets (1 s) lie past the last judged one, so detection
            // runs about once per second of audio; finished skips this wait.
            if (!finished && _audioData.Count - _lastDetectIdx < 10)
            {
                //新接收到信息不足10个1600采样间隔则退出方法
                return;
            }

            double threshold = this.Threshold;
            // Only complete 1600-sample buckets are judged; a partly filled last bucket waits for
            // the next frame unless finished.
            int completeCount = finished ? _audioData.Count : _pcmData.Count / 1600;
            //扫描新接收到的信道数据信息
            while (true)
            {
                //没有新的完整数据
                if (_lastDetectIdx >= completeCount) break;
                double val = _audioData[_lastDetectIdx];
                // A loud bucket opens a segment or moves its End to this bucket's end. Quiet
                // buckets never move End, so a segment always ends at its last loud bucket.
                if (val > threshold)
                {
                    //生成/预估一个语音片段
                    if (CurrentSub == null)
                    {
                        CurrentSub = new SubtitleInfo();
                        CurrentSub.Start = _lastDetectIdx * 0.1;
                    }
                    CurrentSub.End = (_lastDetectIdx * 0.1 + 0.1);
                    //预估的片段长度大于10秒
                    if (CurrentSub.Duration > 10 && val > threshold * 2)
                    {
                        //立马推送到队列
                        AddSub(CurrentSub);
                        // The closed segment already ends with this bucket and the new one begins
                        // with it, so the bucket lies in both. Example: a segment starting at 0 s
                        // reaches bucket 100 with End 10.1; a bucket there louder than 0.005 cuts
                        // it.
                        CurrentSub = new SubtitleInfo();
                        CurrentSub.Start = _lastDetectIdx * 0.1;
                        CurrentSub.End = (_lastDetectIdx * 0.1 + 0.1);
                    }
                }
                else if (CurrentSub != null)
                {
                    // invalidCount is the quiet run starting at this bucket, extended over up to
                    // 10 more complete buckets, so it ranges from 1 to 11. It stops at the first
                    // bucket at or above the threshold, or at the last complete bucket.
                    int invalidCount = 1;
                    for (int i = 0; i < 10; i++)
                    {
                        int idx = i + _lastDetectIdx + 1;
                        if (idx >= completeCount) break;
                        double val2 = _audioData[idx];
                        if (val2 >= threshold) break;
                        invalidCount++;
                    }
                    //当前语音越短 需要的停顿越长才切分
                    bool split = true;
                    // With the default 500 ms the needed quiet runs are 5, 3 and 2 buckets; a
                    // SplitTimeSpanMS of 1000 doubles them to 10, 6 and 4.
                    int pause5 = (int)(5 * this.SplitTimeSpanMS / 500);
                    int pause3 = (int)(3 * this.SplitTimeSpanMS / 500);
                    int pause2 = (int)(2 * this.SplitTimeSpanMS / 500);
                    // A segment under 1 s splits only after more than 5 quiet buckets, under 2 s
                    // after more than 3, and under 3 s after more than 2; at 3 s or longer it
                    // splits at the first quiet bucket. Example: Duration 1.5 s with a quiet run
                    // of 3 stays open, while a run of 4 closes it.
                    if (CurrentSub.Duration < 1 && invalidCount <= pause5)
                    {
                        split = false;
                    }
                    else if (CurrentSub.Duration < 2 && invalidCount <= pause3)
                    {
                        split = false;
                    }
                    else if (CurrentSub.Duration < 3 && invalidCount <= pause2)
                    {
                        split = false;
                    }
                    // When the segment stays open, the following quiet buckets are judged again
                    // one at a time, and a later loud bucket resumes extending it.
                    if (split)
                    {
                        AddSub(CurrentSub);
                        CurrentSub = null;
                    }
                }
                _lastDetectIdx++;
            }
            // Only a finished call closes a segment still open at the end of the data; otherwise
            // the segment carries over into the next Receive.
            if (finished && CurrentSub != null)
            {
                AddSub(CurrentSub);
                CurrentSub = null;
            }
        }
        
        /// <summary>
        /// 已经进行切分所得到的语音片段  只需要将起始结束时间以及声音数据传递过来
        /// </summary>
        /// <param name="sub"></param>
        void AddSub(SubtitleInfo sub)
        {
            // The copy gets the audio, is passed to OnDetect and goes to the work list; the caller's
            // object is not processed further.
            var newSub = new SubtitleInfo();
            newSub.Start = sub.Start;
            newSub.End = sub.End;
            FillAudioData(newSub);
            // OnDetect runs before the segment is added to the list, so no worker can have claimed
            // it while the callback sees it.
            if (OnDetect != null)
            {
                OnDetect(newSub);
            }
            // The list is locked on itself here and in both worker loops, because the workers scan
            // it while Receive's thread may be adding to it.
            lock (_subtitles)
            {
                _subtitles.Add(newSub);
            }
        }

        /// <summary>
        /// 从已截获的声音数据中提取需要的片段
        /// </summary>
        /// <param name="info"></param>
        unsafe void FillAudioData(SubtitleInfo info)
        {
            lock (SyncRoot)
            {
                List<Int16> list = new List<Int16>();
                // Padding turns milliseconds into seconds, so the 200 ms and 500 ms defaults widen the
                // segment by 0.2 s and 0.5 s.
                double start = info.Start - this.HeadExtendMS/1000.0;
                double end = info.End + this.TailExtendMS/1000.0;
                // Seconds become sample indices at 16000 per second. Example: Start 1.0 and End
                // 2.3 give 0.8 to 2.8 s, so ss is 12800 and se is 44800, which copies 32000
                // samples into 64000 bytes.
                int ss = (int)(start * 16000);
                int se = (int)(end * 16000);
                // Both bounds are clamped to the stored samples and the copy stops before se. Head
                // padding before 0 s starts at sample 0, and tail padding past the data stops
                // before the last stored sample. With no samples stored, both bounds become -1 and
                // SoundData is empty.
                ss = Math.Max(0, ss);
                ss = Math.Min(ss, _pcmData.Count - 1);
                se = Math.Max(0, se);
                se = Math.Min(se, _pcmData.Count - 1);
                for (int i = ss; i < se; i++)
                {
                    list.Add(_pcmData[i]);
                }
                var vals = list.ToArray();
                var rawBytes = new byte[list.Count * 2];
                // Copies each short into the byte array through pointers, so SoundData holds the
                // samples two bytes each in the machine's native byte order.
                fixed (Int16* f = vals)
                {
                    fixed (byte* b = rawBytes)
                    {
                        Int16* p = (Int16*)b;
                        for (int i = 0; i < vals.Length; i++)
                        {
                            p[i] = f[i];
                        }
                    }
                }
                info.SoundData = rawBytes;
            }
        }

        /// <summary>
        /// 识别函数
        /// </summary>
        void RunRecog()
        {
            //开启识别器
            var session = ZiDongSession.Get();
            // Each worker keeps the one session it got from the pool for its whole life, and the
            // loop exits when it sees _stopped at the top of a pass.
            while (true)
            {
                if (_stopped) return;
                SubtitleInfo sub = null;
                lock (_subtitles)
                {
                    foreach (var subBeRecog in _subtitles)
                    {
                        // Setting IsRecognizing while the list lock is held lets the two
                        // recogniser threads take different segments; segments without SoundData
                        // are skipped.
                        if (!subBeRecog.IsRecognized && !subBeRecog.IsRecognizing && subBeRecog.SoundData != null)
                        {
                            sub = subBeRecog;
                            sub.IsRecognizing = true;
                            break;
                        }                   
                    }
                }
                
                if (sub != null)
                {
                    //识别字幕
                    sub.Text = FilterTextRecognized(session.Recog(sub.SoundData,this.LangFrom));
                    // IsRecognized is set before IsRecognizing is cleared, so the segment never
                    // looks unclaimed again, and translators can pick it up from this point.
                    sub.IsRecognized = true;
                    sub.IsRecognizing = false;
                    if (OnRecog != null)
                    {
                        OnRecog(sub);
                    }
                    // After work the thread pauses 200 ms, and when nothing waits it pauses 1 s; a
                    // Stop is noticed only after the current Recog call and its sleep.
                    Thread.Sleep(200);
                }
                else
                {
                    Thread.Sleep(1000);
                }
                
            }
        }

        /// <summary>
        /// 翻译函数
        /// </summary>
        void RunTranslate()
        {
            //开启翻译器
            var session = ZiDongSession.Get();
            while (true)
            {
                if (_stopped) return;
                SubtitleInfo sub = null;
                lock (_subtitles)
                {
                    foreach (var subBeTranslated in _subtitles)
                    {
                        //如果已经识别未翻译 并且不在翻译状态
                        if (subBeTranslated.IsRecognized && !subBeTranslated.IsTranslated && !subBeTranslated.IsTranslating)
                        {
                            // Segments with empty recognised text are marked translated with an
                            // empty TextTranslated, and the scan goes on to the next segment.
                            if (string.IsNullOrEmpty(subBeTranslated.Text))
                            {
                                subBeTranslated.TextTranslated = string.Empty;
                                subBeTranslated.IsTranslated = true;
                                continue;
                            }
                            else
                            {
                                sub = subBeTranslated;
                                sub.IsTranslating = true;
                                break;
                            }
                        }
                    }
                }
                
                if (sub != null)
                {
                    //翻译字幕
                    // English input uses the English-to-Chinese mode; any other LangFrom uses
                    // Chinese-to-English.
                    sub.TextTranslated = FilterTextTranslated(session.Translate(sub.Text,(this.LangFrom == "EN")?ZiDongSession.STC_LANG_ENCH : ZiDongSession.STC_LANG_CHEN));
                    // As in the recogniser, the done flag is set before the busy flag is cleared.
                    sub.IsTranslated = true;
                    sub.IsTranslating = false;
                    if (OnTranslate != null)
                    {
                        OnTranslate(sub);
                    }   
                    Thread.Sleep(200);
                }
                else
                {
                    Thread.Sleep(1000);
                }

            }
        }

        /// <summary>
        /// Trims the text, removes one trailing '。', '.', ',', '!' or '！', trims again, and blanks
        /// any result that is a single character. Example: " 你好。" becomes "你好", while "好。" becomes
        /// empty. Null or empty input is returned unchanged.
        /// </summary>
        public static string FilterTextRecognized(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return txt;
            }
            txt = txt.Trim();
            if (txt.Length > 0)
            {
                char last = txt[txt.Length - 1];
                if (last == '。' || last == '.' || last == ',' || last == '!' || last == '！')
                {
                    txt = txt.Substring(0,txt.Length-1);
                }
            }
            txt = txt.Trim();
            if (txt.Length == 1)
            {
                txt = string.Empty;
            }
            return txt;
        }

        /// <summary>
        /// Keeps the text before the first ASCII semicolon, or before the first full-width one if
        /// there is no ASCII one. Example: "hello;hi" gives "hello". Null or empty input is
        /// returned as is.
        /// </summary>
        string FilterTextTranslated(string txt)
        {
            if (string.IsNullOrEmpty(txt))
            {
                return txt;
            }
            int idx = txt.IndexOf(';');
            if (idx < 0)
            {
                idx = txt.IndexOf('；');
            }
            if (idx >= 0)
            {
                txt = txt.Substring(0,idx);
            }
            return txt;
        }

        /// <summary>
        /// Replaces the worker threads with two recognisers and two translators; the time base,
        /// stored PCM and segments are kept.
        /// </summary>
        public void Start()
        {
            this._stopped = false;
            //中止现有的线程
            foreach (var thread in this._translateThreads)
            {
                // Any exception from Abort is swallowed, so the restart goes on even when aborting
                // fails.
                try
                {
                    thread.Abort();
                }
                catch
                { }
            }
            foreach (var thread in this._recogThreads)
            {
                try
                {
                    thread.Abort();
                }
                catch
                { }
            }
            this._translateThreads.Clear();
            this._recogThreads.Clear();

            //开始新的线程
            this._translateThreads.Add(new Thread(this.RunTranslate));
            this._translateThreads.Add(new Thread(this.RunTranslate));
            this._recogThreads.Add(new Thread(this.RunRecog));
            this._recogThreads.Add(new Thread(this.RunRecog));
            foreach (var thread in this._translateThreads)
            {
                thread.Start();
            }
            foreach (var thread in this._recogThreads)
            {
                thread.Start();
            }
        }

        /// <summary>
        /// Only sets the flag. Workers return at the top of their next pass, and Receive keeps
        /// accepting and segmenting data.
        /// </summary>
        public void Stop()
        {
            this._stopped = true;
        }

        /// <summary>
        /// A segment is open for recognition once it has SoundData and neither recognition flag is
        /// set. It is open for translation once IsRecognized is true and neither translation flag
        /// is set. Start and End are seconds on the receive timeline.
        /// </summary>
        public class SubtitleInfo
        {
            /// <summary>
            /// 是否正在做识别
            /// </summary>
            internal bool IsRecognizing { get; set; }

            /// <summary>
            /// 是否正在做翻译
            /// </summary>
            internal bool IsTranslating { get; set; }

            /// <summary>
            /// 是否已经被翻译
            /// </summary>
            public bool IsTranslated { get; set; }

            /// <summary>
            /// 是否已经被识别
            /// </summary>
            public bool IsRecognized { get; set; }

            /// <summary>
            /// 字幕开始时间
            /// </summary>
            public double Start;

            /// <summary>
            /// 字幕结束时间
            /// </summary>
            public double End;

            /// <summary>
            /// 时长
            /// </summary>
            public double Duration { get { return End - Start; } }

            /// <summary>
            /// 识别出的字幕文本
            /// </summary>
            public string Text;

            /// <summary>
            /// 翻译的字幕文本
            /// </summary>
            public string TextTranslated;

            /// <summary>
            /// 声音数据
            /// </summary>
            public byte[] SoundData;
        }
    }
}
