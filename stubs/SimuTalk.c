/*
 * SimuTalk.dll 的替身 (stand-in): 真正的语音识别与翻译引擎在此无法获得.
 * 只实现 ZiDongSession 调用的函数: 识别结果是音频长度的描述, 翻译只在原文前加上目标语言.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int (*EventDelegate)(void *pCustumId, void *hSession, int msgtype, void *pMsg, int nMsgLen);

typedef struct Session
{
    struct Session *next;
    char userId[64];
    EventDelegate func;
    void *customId;
    int lang;
    long bytes;
    int voiced;
} Session;

static Session *sessions;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

//只认自己创建的会话
static Session *find(void *handle)
{
    pthread_mutex_lock(&lock);
    Session *s = sessions;
    while (s != NULL && s != handle) s = s->next;
    pthread_mutex_unlock(&lock);
    return s;
}

int STC_Init(void *param, int paramLen)
{
    return 0;
}

int STC_StartSession(void **pSession)
{
    Session *s = calloc(1, sizeof(Session));
    pthread_mutex_lock(&lock);
    s->next = sessions;
    sessions = s;
    pthread_mutex_unlock(&lock);
    *pSession = s;
    return 0;
}

int STC_SetUserId(void *session, const char *userId)
{
    Session *s = find(session);
    if (s == NULL) return -1;
    snprintf(s->userId, sizeof(s->userId), "%s", userId);
    return 0;
}

int STC_SetCallbackHandler(void *session, EventDelegate func, void *pCustumId)
{
    Session *s = find(session);
    if (s == NULL) return -1;
    s->func = func;
    s->customId = pCustumId;
    return 0;
}

int STC_BeginReco(void *session, int lang, int gender, int mode)
{
    Session *s = find(session);
    if (s == NULL) return -1;
    s->lang = lang;
    s->bytes = 0;
    s->voiced = 0;
    return 0;
}

//16kHz 16bit 单声道, 每毫秒32字节
int STC_InputWave(void *session, const char *data, int length, int end)
{
    Session *s = find(session);
    if (s == NULL) return -1;
    for (int i = 0; i < length && !s->voiced; i++)
    {
        if (data[i] != 0) s->voiced = 1;
    }
    s->bytes += length;
    if (end && s->func != NULL)
    {
        char text[64] = "";
        if (s->voiced)
        {
            snprintf(text, sizeof(text), "%s speech %ld ms", s->lang == 2 ? "en" : "zh", s->bytes / 32);
        }
        s->func(s->customId, s, 1, text, (int)strlen(text));
    }
    return 0;
}

int STC_EndReco(void *session)
{
    return find(session) == NULL ? -1 : 0;
}

//11 中译英, 12 英译中
int STC_TranslateSentence(void *session, const char *pInText, int nInOutLang, char *pOutText, int nOutBuffLen)
{
    if (find(session) == NULL) return -1;
    if (nInOutLang != 11 && nInOutLang != 12) return -2;
    snprintf(pOutText, nOutBuffLen, "%s: %s", nInOutLang == 11 ? "en" : "zh", pInText);
    return 0;
}
