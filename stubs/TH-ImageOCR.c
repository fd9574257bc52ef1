/*
 * TH-ImageOCR.dll 的替身 (stand-in): 真正的文字识别引擎在此无法获得.
 * 只实现 WintoneRecog 的四个入口: 按墨迹切出文本行和字符, 不认字形, 每个字符的编码都是 '#'.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

//与 src/WintoneRecog.cs 中结构体的内存布局一致
typedef struct
{
    int32_t Left, Right, Top, Bottom;
} XRect;

typedef struct
{
    XRect Region;
    uint32_t nPixel;
    uint16_t nCode;
    uint16_t wCandidate[5];
    uint16_t nSpaceBefore;
    uint16_t nConfidence[5];
    uint32_t nFontType;
} XCharInfo;

typedef struct
{
    XRect Region;
    uint8_t bBgWhite;
    uint8_t bTextRecognized;
    uint32_t nLineChars;
    uint16_t szLineCharsRet[256];
    uint32_t nChars;
    XCharInfo chars[256];
} XTextLineInfo;

typedef struct
{
    uint32_t ImageWidth;
    uint32_t ImageHeight;
    uint8_t TextLocalized;
    uint32_t LinesTotal;
    uint32_t LinesBgWhite;
    uint32_t LinesBgBlack;
    XTextLineInfo *TextLinesInfo;
} XTextInfo;

static int32_t flag, langType, procUpScale;
static int rectSet;
static XRect rect;

//三个字节的均值低于128为墨迹
static int ink(unsigned char **rows, int x, int y)
{
    unsigned char *p = rows[y] + 3 * x;
    return p[0] + p[1] + p[2] < 3 * 128;
}

static int rowHasInk(unsigned char **rows, XRect area, int y)
{
    for (int x = area.Left; x < area.Right; x++)
    {
        if (ink(rows, x, y)) return 1;
    }
    return 0;
}

void WT_InfoInit(int32_t nFlag, int32_t nLangType, int32_t bProcUpScale)
{
    flag = nFlag;
    langType = nLangType;
    procUpScale = bProcUpScale;
}

void WT_SetRecogRect(int x, int y, int width, int height)
{
    rect.Left = x;
    rect.Top = y;
    rect.Right = x + width;
    rect.Bottom = y + height;
    rectSet = 1;
}

XTextInfo *WT_ExtractInfo(unsigned char **rows, uint32_t imgWidth, uint32_t imgHeight)
{
    XRect area = { 0, (int32_t)imgWidth, 0, (int32_t)imgHeight };
    if (rectSet)
    {
        if (rect.Left > area.Left) area.Left = rect.Left;
        if (rect.Top > area.Top) area.Top = rect.Top;
        if (rect.Right < area.Right) area.Right = rect.Right;
        if (rect.Bottom < area.Bottom) area.Bottom = rect.Bottom;
    }

    //每行只查一次墨迹, 有墨迹的连续行为一个文本行
    char *inkRows = calloc(area.Bottom > area.Top ? area.Bottom - area.Top : 1, 1);
    int lines = 0;
    for (int y = area.Top; y < area.Bottom; y++)
    {
        inkRows[y - area.Top] = rowHasInk(rows, area, y);
        if (inkRows[y - area.Top] && (y == area.Top || !inkRows[y - area.Top - 1])) lines++;
    }

    XTextInfo *info = calloc(1, sizeof(XTextInfo) + lines * sizeof(XTextLineInfo));
    info->ImageWidth = imgWidth;
    info->ImageHeight = imgHeight;
    info->TextLocalized = 1;
    info->LinesTotal = lines;
    info->LinesBgWhite = lines;
    info->TextLinesInfo = (XTextLineInfo *)(info + 1);

    XTextLineInfo *line = info->TextLinesInfo;
    for (int y = area.Top; y < area.Bottom; y++)
    {
        if (!inkRows[y - area.Top]) continue;
        XRect lineArea = area;
        lineArea.Top = y;
        while (y < area.Bottom && inkRows[y - area.Top]) y++;
        lineArea.Bottom = y;
        line->Region = lineArea;
        line->bBgWhite = 1;
        line->bTextRecognized = 1;

        //行内有墨迹的连续列为一个字符
        XCharInfo *c = NULL;
        for (int x = lineArea.Left; x < lineArea.Right; x++)
        {
            int count = 0;
            for (int yy = lineArea.Top; yy < lineArea.Bottom; yy++)
            {
                if (!ink(rows, x, yy)) continue;
                if (c == NULL)
                {
                    if (line->nChars == 256) break;
                    c = &line->chars[line->nChars++];
                    c->Region = (XRect){ x, x, yy, yy };
                    c->nCode = c->wCandidate[0] = '#';
                    c->nConfidence[0] = 100;
                }
                if (yy < c->Region.Top) c->Region.Top = yy;
                if (yy >= c->Region.Bottom) c->Region.Bottom = yy + 1;
                count++;
            }
            if (count == 0)
            {
                c = NULL;
                continue;
            }
            c->Region.Right = x + 1;
            c->nPixel += count;
        }
        line->nLineChars = line->nChars;
        for (uint32_t i = 0; i < line->nChars; i++) line->szLineCharsRet[i] = line->chars[i].nCode;
        if (line->nChars > 0)
        {
            line->Region.Left = line->chars[0].Region.Left;
            line->Region.Right = line->chars[line->nChars - 1].Region.Right;
        }
        line++;
    }
    free(inkRows);
    return info;
}

void WT_InfoRelease(XTextInfo *info)
{
    free(info);
}
