/*
 * Tests WintoneRecog on a 64×48 RGB image whose dark blocks are read as '#' glyphs. Read draws the
 * image, builds row pointers, and calls Init, SetRecogRect and Recog in that order. It lets a
 * caller inspect the raw result before Release, then returns the recognised lines.
 */
using System;
using Xunit;

namespace Weldania.Video.Subtitles.SubRecog.Tests
{
    public class WintoneRecogTests
    {
        const int Width = 64, Height = 48;

        /// <summary>
        /// Recognises a white image with 6 px wide dark glyphs: "### ##" on rows 10-19 and "## #" on
        /// rows 30-39, 2 px apart inside a word and 8 px between words.
        /// </summary>
        static unsafe string[] Read(int x, int y, int width, int height, Action<IntPtr> check = null)
        {
            // Packed 3 bytes per pixel, starting all white.
            var img = new byte[Width * Height * 3];
            Array.Fill(img, (byte)255);
            // Line one: 10, 18 and 26 leave 2 px gaps and end at 32, then 40 and 48. Line two: 10,
            // 18 and 40.
            foreach (var (top, lefts) in new[] { (10, new[] { 10, 18, 26, 40, 48 }), (30, new[] { 10, 18, 40 }) })
            {
                foreach (int left in lefts)
                {
                    for (int r = top; r < top + 10; r++)
                    {
                        // Darkens 6 pixels (18 bytes) of one row, starting at column left.
                        Array.Fill(img, (byte)20, (r * Width + left) * 3, 6 * 3);
                    }
                }
            }
            fixed (byte* p = img)
            {
                byte** rows = stackalloc byte*[Height];
                for (int r = 0; r < Height; r++)
                {
                    rows[r] = p + r * Width * 3;
                }
                WintoneRecog.Init(0, WintoneRecog.XTH_LANGUAGE_ENGLISH, false);
                WintoneRecog.SetRecogRect(x, y, width, height);
                IntPtr info = WintoneRecog.Recog(rows, Width, Height);
                try
                {
                    // The check runs before Release because it reads pointers into the result
                    // block.
                    check?.Invoke(info);
                    return ((XTextInfo*)info)->GetResults();
                }
                finally
                {
                    WintoneRecog.Release(info);
                }
            }
        }

        [Fact]
        public unsafe void ReadTextLines()
        {
            // Full-image read. The detail check expects the second glyph at columns 18 to 24 and
            // rows 10 to 20, with the right and bottom edges exclusive, so 6×10 gives the 60
            // counted pixels. Reading 36×25 keeps only the glyphs that end by column 32 on the
            // first line.
            Assert.Equal(new[] { "### ##", "## #" }, Read(0, 0, Width, Height, info =>
            {
                XTextLineInfo* line = ((XTextInfo*)info)->TextLinesInfo;
                var chars = XTextLineInfo.GetChars(line);
                Assert.Equal(line->Chars, chars);
                Assert.Equal(5, chars.Length);
                Assert.Equal(new XRect { Left = 18, Right = 24, Top = 10, Bottom = 20 }, chars[1].Region);
                Assert.Equal(60u, chars[1].nPixel);
                Assert.Equal("#", chars[1].Candidates);
            }));
            // 识别区域之外的字符不被识别
            Assert.Equal(new[] { "###" }, Read(0, 0, 36, 25));
            // 没有候选编码的字符不计入结果, 也不中止整幅图像
            Assert.Equal(new[] { "## ##", "## #" }, Read(0, 0, Width, Height, info =>
                ((XCharInfo*)((XTextInfo*)info)->TextLinesInfo->chars)[1].wCandidate[0] = 0));
        }
    }
}
