/*
 * msc.dll 的替身 (stand-in): 真正的语音识别服务在此无法获得.
 * 只实现 XunfeiRecog 绑定的六个函数: 识别结果是写入音频长度的描述.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Session
{
    struct Session *next;
    char id[32];
    char result[64];
    long bytes;
    int last;
} Session;

static Session *sessions;
static int sessionCount;

static Session *find(const char *sessionId)
{
    if (sessionId == NULL) return NULL;
    Session *s = sessions;
    while (s != NULL && strcmp(s->id, sessionId) != 0) s = s->next;
    return s;
}

int QISRInit(const char *configs)
{
    return 0;
}

int QISRFini(void)
{
    return 0;
}

const char *QISRSessionBegin(const char *grammarList, const char *params, int *errorCode)
{
    Session *s = calloc(1, sizeof(Session));
    snprintf(s->id, sizeof(s->id), "msc-session-%d", ++sessionCount);
    s->next = sessions;
    sessions = s;
    if (errorCode != NULL) *errorCode = 0;
    return s->id;
}

//audioStatus 4 为最后一块, 16kHz 16bit 单声道
int QISRAudioWrite(const char *sessionId, const void *buff, unsigned int length, int audioStatus, int *epStatus, int *recogStatus)
{
    Session *s = find(sessionId);
    if (s == NULL) return -1;
    s->bytes += length;
    s->last = audioStatus == 4;
    if (epStatus != NULL) *epStatus = 0;
    if (recogStatus != NULL) *recogStatus = 0;
    return 0;
}

//rsltStatus 5 为完成, 2 为未完成
const char *QISRGetResult(const char *sessionId, int *rsltStatus, int waitTime, int *errorCode)
{
    Session *s = find(sessionId);
    if (errorCode != NULL) *errorCode = s == NULL ? -1 : 0;
    if (s == NULL) return NULL;
    if (rsltStatus != NULL) *rsltStatus = s->last ? 5 : 2;
    if (!s->last) return NULL;
    snprintf(s->result, sizeof(s->result), "speech %ld ms", s->bytes / 32);
    return s->result;
}

int QISRSessionEnd(const char *sessionId, const char *hints)
{
    Session *s = find(sessionId);
    if (s == NULL) return -1;
    Session **p = &sessions;
    while (*p != s) p = &(*p)->next;
    *p = s->next;
    free(s);
    return 0;
}
