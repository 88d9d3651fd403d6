/*
 * Stand-in for the TALSARIX client SDK (hieclient.dll), which cannot be had here; built as
 * libhieclient.so. It holds only the functions that the program calls. MP4Net_ClientStartExEx
 * connects over TCP to the recorder's media port; while capture is on, every block the recorder
 * sends goes to the registered callback. It decodes and shows nothing.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <sys/socket.h>
#include <unistd.h>

#define MEDIA_PORT 6050
#define MAX_STREAMS 64

/* Laid out as Server.TALSARIX.CLIENT_VIDEOINFO. */
typedef struct {
    unsigned char m_bytRemoteChannel;
    unsigned char m_bytSendMode;
    unsigned char m_bytLinkType;
    unsigned char m_bytPlayMode;
    unsigned char m_bytDecodeMode;
    int m_bUserCheck;
    char *m_sIP;
    char *m_sUserName;
    char *m_sUserPassWord;
    void *m_hShowVideo;
} CLIENT_VIDEOINFO;

typedef void (*ReadDataCallBackEx)(int handle, unsigned char *buffer, unsigned int size, int frameType, int userData);

/* A slot is free, open, or being stopped; a handle is never given twice. */
enum { FREE, OPEN, STOPPING };

struct stream {
    int state, handle, fd, capture, reading;
    ReadDataCallBackEx callback;
    int userData;
    pthread_t reader;
    pthread_mutex_t lock; /* held while the callback runs */
};

static struct stream streams[MAX_STREAMS];
static int last_handle = -1;
static pthread_mutex_t table = PTHREAD_MUTEX_INITIALIZER; /* guards state and handle */

int MP4Net_ClientStartup(unsigned int message, void *window)
{
    return 1;
}

int MP4Net_ClientStartExEx(CLIENT_VIDEOINFO *info, ReadDataCallBackEx callback, int userData)
{
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(MEDIA_PORT) };
    struct stream *s;
    int fd, i;
    if (info->m_sIP == NULL || inet_pton(AF_INET, info->m_sIP, &address.sin_addr) != 1)
        return -1;
    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return -1;
    if (connect(fd, (struct sockaddr *)&address, sizeof address) != 0) {
        close(fd);
        return -1;
    }
    pthread_mutex_lock(&table);
    for (i = 0; i < MAX_STREAMS && streams[i].state != FREE; i++)
        ;
    if (i == MAX_STREAMS) {
        pthread_mutex_unlock(&table);
        close(fd);
        return -1;
    }
    s = &streams[i];
    s->fd = fd;
    s->capture = 0;
    s->reading = 0;
    s->callback = callback;
    s->userData = userData;
    pthread_mutex_init(&s->lock, NULL);
    s->handle = ++last_handle;
    s->state = OPEN;
    pthread_mutex_unlock(&table);
    return s->handle;
}

/* Called with the table locked. */
static struct stream *find(int h)
{
    int i;
    for (i = 0; i < MAX_STREAMS; i++)
        if (streams[i].state == OPEN && streams[i].handle == h)
            return &streams[i];
    return NULL;
}

static void *read_stream(void *arg)
{
    struct stream *s = arg;
    unsigned char buffer[4096];
    ssize_t n;
    while ((n = recv(s->fd, buffer, sizeof buffer, 0)) > 0) {
        pthread_mutex_lock(&s->lock);
        if (s->capture)
            s->callback(s->handle, buffer, (unsigned int)n, 0, s->userData);
        pthread_mutex_unlock(&s->lock);
    }
    return NULL;
}

/* Reading starts here, so that nothing the recorder sent before is lost. */
int MP4Net_ClientStartCapture(int h)
{
    struct stream *s;
    int ok = 1;
    pthread_mutex_lock(&table);
    if ((s = find(h)) == NULL) {
        pthread_mutex_unlock(&table);
        return 0;
    }
    pthread_mutex_lock(&s->lock);
    s->capture = 1;
    pthread_mutex_unlock(&s->lock);
    if (!s->reading)
        ok = s->reading = pthread_create(&s->reader, NULL, read_stream, s) == 0;
    pthread_mutex_unlock(&table);
    return ok;
}

/* Once this returns, no callback runs. */
int MP4Net_ClientStopCapture(int h)
{
    struct stream *s;
    pthread_mutex_lock(&table);
    if ((s = find(h)) != NULL) {
        pthread_mutex_lock(&s->lock);
        s->capture = 0;
        pthread_mutex_unlock(&s->lock);
    }
    pthread_mutex_unlock(&table);
    return s != NULL;
}

int MP4Net_ClientStop(int h)
{
    struct stream *s;
    pthread_mutex_lock(&table);
    if ((s = find(h)) != NULL)
        s->state = STOPPING;
    pthread_mutex_unlock(&table);
    if (s == NULL)
        return 0;
    shutdown(s->fd, SHUT_RDWR);
    if (s->reading)
        pthread_join(s->reader, NULL);
    close(s->fd);
    pthread_mutex_destroy(&s->lock);
    pthread_mutex_lock(&table);
    s->state = FREE;
    pthread_mutex_unlock(&table);
    return 1;
}
