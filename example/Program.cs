/*
 * Command-line example that reads a whole file into memory and passes it to one of three
 * recognisers, chosen by the first argument. The subs mode streams PCM through OnlineSubRecog and
 * prints detection, recognition and translation callbacks. The ocr mode pins a binary PPM and
 * hands row pointers to WintoneRecog. The msc mode copies PCM to unmanaged memory for a single
 * XunfeiRecog session, then frees its buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Weldania.Video.Subtitles.SubRecog.Example
{
    /// <summary>
    /// subs FILE [CN|EN]: 实时字幕; ocr FILE: 图像文字; msc FILE: 语音识别.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // With fewer than two arguments no mode is looked at; that case and any unknown mode
            // name both fall through to the usage text and exit code 1.
            switch (args.Length > 1 ? args[0] : null)
            {
                case "subs":
                    // The source language defaults to CN when no third argument is given, and any
                    // further arguments are ignored.
                    Subs(File.ReadAllBytes(args[1]), args.Length > 2 ? args[2] : "CN");
                    return 0;
                case "ocr":
                    Ocr(File.ReadAllBytes(args[1]));
                    return 0;
                case "msc":
                    Msc(File.ReadAllBytes(args[1]));
                    return 0;
            }
            Console.WriteLine("usage: subs FILE [CN|EN] | ocr FILE | msc FILE");
            return 1;
        }

        static void Print(string what, OnlineSubRecog.SubtitleInfo sub, string text)
        {
            Console.WriteLine("{0} {1:0.0}-{2:0.0} {3}", what, sub.Start, sub.End, text);
        }

        /// <summary>
        /// 16kHz 16bit 单声道 PCM 按0.1秒 (3200字节) 一帧送入
        /// </summary>
        static void Subs(byte[] pcm, string langFrom)
        {
            var recog = new OnlineSubRecog(langFrom);
            var detected = new List<OnlineSubRecog.SubtitleInfo>();
            // Each detected subtitle is kept so that the wait below can check all of them; detect
            // lines are printed with empty text.
            recog.OnDetect = sub => { detected.Add(sub); Print("detect", sub, string.Empty); };
            recog.OnRecog = sub => Print("recog", sub, sub.Text);
            recog.OnTranslate = sub => Print("translate", sub, sub.TextTranslated);
            recog.Start();
            try
            {
                // Each call gets at most 3200 bytes, so the last frame may be shorter; 10000 bytes
                // gives frames of 3200, 3200, 3200 and 400.
                for (int i = 0; i < pcm.Length; i += 3200)
                {
                    recog.Receive(pcm[i..Math.Min(i + 3200, pcm.Length)]);
                }
                // The SpinUntil result is ignored, so after 60 seconds the code moves on to Stop
                // whether or not translation finished; an empty list counts as all translated.
                SpinWait.SpinUntil(() => detected.All(sub => sub.IsTranslated), 60000);
            }
            finally
            {
                // Stop runs even when Receive throws.
                recog.Stop();
            }
        }

        /// <summary>
        /// 二进制 PPM (P6, 最大值255), 每像素3字节
        /// </summary>
        static unsafe void Ocr(byte[] ppm)
        {
            int pos = 0;
            var header = new string[4];
            // Reads four whitespace-separated ASCII tokens (magic, width, height, maximum value);
            // only width and height are used afterwards.
            for (int i = 0; i < 4; i++)
            {
                while (char.IsWhiteSpace((char)ppm[pos])) pos++;
                int start = pos;
                while (!char.IsWhiteSpace((char)ppm[pos])) pos++;
                header[i] = System.Text.Encoding.ASCII.GetString(ppm, start, pos - start);
            }
            // Skips the single whitespace byte after the maximum value, so pos now points at the
            // first pixel byte.
            pos++;
            int width = int.Parse(header[1]), height = int.Parse(header[2]);
            fixed (byte* p = ppm)
            {
                byte*[] rows = new byte*[height];
                for (int r = 0; r < height; r++)
                {
                    // Rows are packed RGB, width*3 bytes each; with width 64, row 2 starts at
                    // pos+384.
                    rows[r] = p + pos + r * width * 3;
                }
                // The pointer array is pinned as well, because the native call receives its
                // address.
                fixed (byte** pRows = rows)
                {
                    WintoneRecog.Init(0, WintoneRecog.XTH_LANGUAGE_AUTO, false);
                    WintoneRecog.SetRecogRect(0, 0, width, height);
                    IntPtr info = WintoneRecog.Recog(pRows, (uint)width, (uint)height);
                    foreach (var line in ((XTextInfo*)info)->GetResults())
                    {
                        Console.WriteLine(line);
                    }
                    // The result block is given back to the library only after its lines have been
                    // printed.
                    WintoneRecog.Release(info);
                }
            }
        }

        /// <summary>
        /// 16kHz 16bit 单声道 PCM 整段作为最后一块写入
        /// </summary>
        static void Msc(byte[] pcm)
        {
            IntPtr param = Marshal.StringToHGlobalAnsi("sub = iat, aue = raw, sample_rate = 16000");
            // Three int slots, at byte offsets 0, 4 and 8, used as out parameters by the session
            // calls.
            IntPtr status = Marshal.AllocHGlobal(sizeof(int) * 3);
            IntPtr buff = Marshal.AllocHGlobal(pcm.Length);
            Marshal.Copy(pcm, 0, buff, pcm.Length);
            XunfeiRecog.Init(IntPtr.Zero);
            IntPtr sessionId = XunfeiRecog.SessionBegin(IntPtr.Zero, param, status);
            // Mode 4 writes the whole clip as the last block, so GetResult can return text at
            // once; the tests show that mode 2 returns no result yet.
            XunfeiRecog.AudioWrite(sessionId, buff, (uint)pcm.Length, 4, status + 4, status + 8);
            Console.WriteLine(Marshal.PtrToStringAnsi(XunfeiRecog.GetResult(sessionId, status, 0, status + 4)));
            // The session is ended and the library exited before the unmanaged buffers are freed.
            XunfeiRecog.SessionEnd(sessionId, IntPtr.Zero);
            XunfeiRecog.Exit();
            Marshal.FreeHGlobal(buff);
            Marshal.FreeHGlobal(status);
            Marshal.FreeHGlobal(param);
        }
    }
}
