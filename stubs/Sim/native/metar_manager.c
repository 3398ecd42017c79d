/* Stand-in for metar_manager.dll, imported by src/MetarHandler.cs: keeps the weather token and a
 * temperature in memory. get_token hands out a copy that free_metar_key frees. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *token;
static int64_t temperature;

void update_token(const char *jwt) {
    pthread_mutex_lock(&lock);
    free(token);
    token = strdup(jwt ? jwt : "");
    pthread_mutex_unlock(&lock);
}

char *get_token(void) {
    pthread_mutex_lock(&lock);
    char *copy = strdup(token ? token : "");
    pthread_mutex_unlock(&lock);
    return copy;
}

void *free_metar_key(char *key) { free(key); return NULL; }
void store_temperature(int64_t t) { __atomic_store_n(&temperature, t, __ATOMIC_SEQ_CST); }
int64_t get_temperature(void) { return __atomic_load_n(&temperature, __ATOMIC_SEQ_CST); }
