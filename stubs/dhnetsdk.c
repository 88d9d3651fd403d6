/*
 * Stand-in for the Dahua NetSDK (dhnetsdk.dll), which cannot be had here; built as
 * libdhnetsdk.so. It holds only the functions that Server.DH.DHNetSDK calls. CLIENT_Login
 * connects over TCP to the recorder; the real-time stream of that login hands every block the
 * recorder sends to the callback set by CLIENT_SetRealDataCallBackEx. It decodes and shows nothing.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

typedef intptr_t LLONG;
typedef intptr_t LDWORD;
typedef void (*fRealDataCallBackEx)(LLONG realHandle, unsigned int dataType, unsigned char *buffer, unsigned int size, int param, LDWORD user);

/* Error code of a login whose connection failed. */
#define NET_NETWORK_ERROR 1

/* A login and its stream: both handles point at it. */
struct session {
    int fd, reading;
    fRealDataCallBackEx callback;
    LDWORD user;
    pthread_t reader;
    pthread_mutex_t lock; /* held while the callback runs */
};

int CLIENT_Init(void *disconnect, LDWORD user)
{
    return 1;
}

LLONG CLIENT_Login(char *ip, unsigned short port, char *userName, char *password, void *deviceInfo, int *error)
{
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(port) };
    struct session *s;
    int fd;
    *error = NET_NETWORK_ERROR;
    if (ip == NULL || inet_pton(AF_INET, ip, &address.sin_addr) != 1)
        return 0;
    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return 0;
    if (connect(fd, (struct sockaddr *)&address, sizeof address) != 0 || (s = calloc(1, sizeof *s)) == NULL) {
        close(fd);
        return 0;
    }
    *error = 0;
    s->fd = fd;
    pthread_mutex_init(&s->lock, NULL);
    return (LLONG)s;
}

LLONG CLIENT_RealPlayEx(LLONG loginID, int channel, void *window, int type)
{
    return loginID;
}

static void *read_stream(void *arg)
{
    struct session *s = arg;
    unsigned char buffer[4096];
    ssize_t n;
    while ((n = recv(s->fd, buffer, sizeof buffer, 0)) > 0) {
        pthread_mutex_lock(&s->lock);
        if (s->callback != NULL)
            s->callback((LLONG)s, 0, buffer, (unsigned int)n, 0, s->user);
        pthread_mutex_unlock(&s->lock);
    }
    return NULL;
}

/* Reading starts here, so that nothing the recorder sent before is lost. */
int CLIENT_SetRealDataCallBackEx(LLONG realHandle, fRealDataCallBackEx callback, LDWORD user, unsigned int flag)
{
    struct session *s = (struct session *)realHandle;
    pthread_mutex_lock(&s->lock);
    s->callback = callback;
    s->user = user;
    pthread_mutex_unlock(&s->lock);
    if (!s->reading) {
        if (pthread_create(&s->reader, NULL, read_stream, s) != 0)
            return 0;
        s->reading = 1;
    }
    return 1;
}

/* Once this returns, no callback runs. */
int CLIENT_StopRealPlayEx(LLONG realHandle)
{
    struct session *s = (struct session *)realHandle;
    pthread_mutex_lock(&s->lock);
    s->callback = NULL;
    pthread_mutex_unlock(&s->lock);
    return 1;
}

int CLIENT_Logout(LLONG loginID)
{
    struct session *s = (struct session *)loginID;
    shutdown(s->fd, SHUT_RDWR);
    if (s->reading)
        pthread_join(s->reader, NULL);
    close(s->fd);
    pthread_mutex_destroy(&s->lock);
    free(s);
    return 1;
}
