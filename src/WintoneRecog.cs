/*
 * Declares value types that mirror a native text-recognition result in memory, so unsafe code can
 * read the result in place, together with P/Invoke entry points into TH-ImageOCR.dll. A result
 * points to an array of line records. Each line embeds a fixed byte buffer with room for 256
 * character records, which Chars and GetChars reinterpret as XCharInfo. XTextInfo.GetResults
 * builds each line's text from its characters' first candidates and inserts spaces at wide gaps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Weldania.Video.Subtitles.SubRecog
{
    /// <summary>
    /// These values are read through pointer casts, so the field order fixes the memory offsets.
    /// </summary>
    public struct XRect
    {
        public Int32 Left;
        public Int32 Right;
        public Int32 Top;
        public Int32 Bottom;
    }

    /// <summary>
    /// With default sequential layout the fields take 16 + 4 + 2 + 10 + 2 + 10 + 4 = 48 bytes,
    /// which is the record size the line buffer allots to each character.
    /// </summary>
    public struct XCharInfo
    {
        /// <summary>
        /// 字符区域位置
        /// </summary>
        public XRect Region;
        /// <summary>
        /// 字符像素数
        /// </summary>
        public UInt32 nPixel;
        /// <summary>
        /// 提取编码
        /// </summary>
        public ushort nCode;
        /// <summary>
        /// 提取候选编码(最大5个)
        /// </summary>
        public unsafe fixed ushort wCandidate[5];
        /// <summary>
        /// 前部空格
        /// </summary>
        public ushort nSpaceBefore;
        /// <summary>
        /// 置信度量 每个候选字符一个
        /// </summary>
        public unsafe fixed ushort nConfidence[5];
        /// <summary>
        /// 字体样式：
        ///(bit 0)粗0／1 粗／(bit 1-3)字体0 正常，1斜，2突出，3空心，4阴影
        /// </summary>
        public UInt32 nFontType;

        /// <summary>
        /// Builds a string from the nonzero candidate codes in slot order, taking each code as one
        /// UTF-16 char; the string is empty when every slot is 0.
        /// </summary>
        public unsafe string Candidates
        {
            get
            {
                string val = string.Empty;
                fixed (ushort* p = wCandidate)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        ushort tmp = p[i];
                        if (tmp > 0)
                        {
                            char ch = Convert.ToChar(tmp);
                            val += ch;
                        }
                    }
                }
                return val;
            }
        }
    }

    public struct XTextLineInfo
    {
        /// <summary>
        /// 行区域
        /// </summary>
        public XRect Region;
        /// <summary>
        /// 行背景 白底
        /// </summary>
        public bool bBgWhite;
        /// <summary>
        /// 行是否已经识别
        /// </summary>
        public bool bTextRecognized;
        /// <summary>
        /// 行内字符数量
        /// </summary>
        public UInt32 nLineChars;
        /// <summary>
        /// 行内候选字符串(每行最多256个)
        /// </summary>
        public unsafe fixed ushort szLineCharsRet[256];
        /// <summary>
        /// 行内字符数量
        /// </summary>
        public UInt32 nChars;
        /// <summary>
        /// 字符信息
        /// </summary>
        public unsafe fixed byte chars[48 * 256];

        /// <summary>
        /// Copies the first nChars records from the embedded buffer, treating each 48-byte slot as
        /// an XCharInfo. The returned array is a copy, so editing it does not change the line.
        /// </summary>
        public unsafe XCharInfo[] Chars
        {
            get
            {
                var list = new List<XCharInfo>();
                fixed (byte* p = chars)
                {
                    XCharInfo* c = (XCharInfo*)p;
                    for (int i = 0; i < nChars; i++)
                    {
                        list.Add(c[i]);
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Reads the line's own chars buffer and copies the first nChars records, as Chars does.
        /// </summary>
        public static unsafe XCharInfo[] GetChars(XTextLineInfo* line)
        {
            // Reaching line->chars through a pointer needs no fixed statement, because a struct
            // reached by pointer is already at a fixed address.
            XCharInfo* c = (XCharInfo*)line->chars;
            var list = new List<XCharInfo>();
            for (int i = 0; i < line->nChars; i++)
            {
                list.Add(*c);
                c++;
            }
            return list.ToArray();
        }
    }

    public struct XTextInfo
    {
        /// <summary>
        /// 识别图像宽度
        /// </summary>
        public UInt32 ImageWidth;
        /// <summary>
        /// 识别图像高度
        /// </summary>
        public UInt32 ImageHeight;
        /// <summary>
        /// 是否已经定位
        /// </summary>
        public bool TextLocalized;
        /// <summary>
        /// 文本行数
        /// </summary>
        public UInt32 LinesTotal;
        /// <summary>
        /// 文本白底行数
        /// </summary>
        public UInt32 LinesBgWhite;
        /// <summary>
        /// 文本黑底行数
        /// </summary>
        public UInt32 LinesBgBlack;
        /// <summary>
        /// Read by index in GetResults as LinesTotal consecutive XTextLineInfo records.
        /// </summary>
        public unsafe XTextLineInfo* TextLinesInfo;

        /// <summary>
        /// Lines with no characters are skipped, so an index into the result need not match the
        /// line index. A line whose characters all lack candidates yields an empty string.
        /// </summary>
        public unsafe string[] GetResults()
        {
            var list = new List<string>();
            for (int i = 0; i < LinesTotal; i++)
            {
                var lineInfo = TextLinesInfo[i];
                var chars = lineInfo.Chars;
                if (chars == null || chars.Length < 1)
                {
                    continue;
                }
                string line = string.Empty;
                for (int j = 0; j < chars.Length; j++)
                {
                    var currChar = chars[j];

                    if (j > 0)
                    {
                        //判断上次空格
                        var lastChar = chars[j - 1];
                        // A space is added when the gap between two characters exceeds 0.4 of the
                        // wider one. Example: widths 20 and 24 give 9.6, so a gap of 10 adds a
                        // space and a gap of 9 does not.
                        double width = Math.Max(lastChar.Region.Right - lastChar.Region.Left, currChar.Region.Right - currChar.Region.Left) * 0.4;
                        if (currChar.Region.Left - lastChar.Region.Right > width)
                        {
                            line += " ";
                        }
                    }
                    // A character with no nonzero candidate adds nothing.
                    var candidates = currChar.Candidates;
                    if (candidates.Length > 0)
                    {
                        line += candidates[0];
                    }
                }
                list.Add(line);
            }
            return list.ToArray();
        }
    }

    public class WintoneRecog
    {
        public static int XTH_LANGUAGE_AUTO = 0;
        public static int XTH_LANGUAGE_SCHINESE = 1;
        public static int XTH_LANGUAGE_TCHINESE = 2;
        public static int XTH_LANGUAGE_ENGLISH = 256;

        [DllImport(@"TH-ImageOCR.dll", EntryPoint = "WT_InfoInit")]
        public static extern void Init(Int32 flag, Int32 langType, bool procUpScale);

        [DllImport(@"TH-ImageOCR.dll", EntryPoint = "WT_SetRecogRect")]
        public static extern void SetRecogRect(int x, int y, int width, int height);

        [DllImport(@"TH-ImageOCR.dll", EntryPoint = "WT_InfoRelease")]
        public static extern void Release(IntPtr info);

        /// <summary>
        /// Takes a pointer to the pointer to the color image buffer, plus the image size, and
        /// returns the result as a raw native pointer.
        /// </summary>
        [DllImport(@"TH-ImageOCR.dll", EntryPoint = "WT_ExtractInfo")]
        public unsafe static extern IntPtr Recog(byte** ppColorSrcBuf, UInt32 imgWidth, UInt32 imgHeight);

    }
}
