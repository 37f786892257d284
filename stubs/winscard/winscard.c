/* Stand-in for the smart-card reader (Winscard.dll) that telvidex.ModuloCriptografico calls.
 * These machines have no reader or card: this library shows one reader, with a card present whose
 * ATR is the hex string in WELLADEX_CARD_ATR (e.g. 3B7F380000006A444E496510024C340113039000), or
 * an empty reader when that variable isn't set. Built as libWinscard.so beside wellaDex.exe on
 * Linux. ReaderState mirrors ModuloCriptografico.ReaderState field by field. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define SCARD_STATE_CHANGED 0x02
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20

typedef struct {
    const char *reader;
    void *userData;
    uint32_t currentState;
    uint32_t eventState;
    uint32_t atrLength;
    unsigned char atr[33];
} ReaderState;

static const char readers[] = "Stand-in Reader 0\0";

int32_t SCardEstablishContext(int32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
    *context = 1;
    return 0;
}

int32_t SCardReleaseContext(intptr_t context)
{
    return 0;
}

int32_t SCardListReaders(intptr_t context, const char *groups, char *list, uint32_t *length)
{
    if (list != NULL) {
        memcpy(list, readers, *length < sizeof readers ? *length : sizeof readers);
    }
    *length = sizeof readers;
    return 0;
}

int32_t SCardGetStatusChange(intptr_t context, uint32_t timeout, ReaderState *states, uint32_t count)
{
    const char *hex = getenv("WELLADEX_CARD_ATR");
    for (uint32_t i = 0; i < count; i++) {
        ReaderState *state = &states[i];
        state->atrLength = 0;
        state->eventState = SCARD_STATE_CHANGED | SCARD_STATE_EMPTY;
        if (hex == NULL) {
            continue;
        }
        for (const char *p = hex; *p && state->atrLength < sizeof state->atr; p++) {
            if (isxdigit((unsigned char)p[0]) && isxdigit((unsigned char)p[1])) {
                char byte[3] = { p[0], p[1], 0 };
                state->atr[state->atrLength++] = (unsigned char)strtoul(byte, NULL, 16);
                p++;
            }
        }
        state->eventState = SCARD_STATE_CHANGED | SCARD_STATE_PRESENT;
    }
    return 0;
}
