/*
 * Stand-in for the native AMMC library (AMM Converter), built on Linux as libammc.so for the
 * tests. It holds only the two calls AmmcP3Protocol makes, written from that caller: p3_to_json
 * turns one MYLAPS P3 record, given as hex text, into the JSON that ParsePassingsJson reads, and
 * p3_free_string frees it. On Windows the real AMMC DLL is used.
 *
 * A record: 0x8E start, version, length (2 bytes), CRC (2), flags (2), record type (2), then
 * tag/length/value fields, then 0x8F. Numbers are little-endian; 0x8D escapes the next byte,
 * which is sent plus 0x20.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define P3_ESCAPE 0x8D
#define P3_START 0x8E
#define P3_END 0x8F
#define P3_HEADER 10

/* Passing fields read here. */
#define TAG_TRANSPONDER 0x03
#define TAG_RTC_TIME 0x04
#define TAG_STRENGTH 0x05
#define TAG_HITS 0x06
#define TAG_FLAGS 0x08
/* Bit of the passing flags that marks a low transponder battery in this stand-in. */
#define FLAG_LOW_BATTERY 0x0001

static int hex_digit(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static uint64_t little_endian(const unsigned char *value, size_t size)
{
    uint64_t result = 0;
    while (size-- > 0) result = result << 8 | value[size];
    return result;
}

static const char *record_name(unsigned type)
{
    switch (type) {
    case 0x0001: return "PASSING";
    case 0x0002: return "STATUS";
    case 0x0003: return "VERSION";
    default: return "UNKNOWN";
    }
}

char *p3_to_json(const char *hex)
{
    size_t digits = hex ? strlen(hex) : 0, length = 0;
    int escaped = 0;
    unsigned char *record = malloc(digits / 2 + 1);
    char *json = NULL;
    if (!record || digits % 2 != 0) goto done;
    for (size_t i = 0; i < digits; i += 2) {
        int high = hex_digit(hex[i]), low = hex_digit(hex[i + 1]);
        if (high < 0 || low < 0) goto done;
        unsigned char value = (unsigned char)(high << 4 | low);
        /* Undo the escapes while reading. */
        if (escaped) record[length++] = (unsigned char)(value - 0x20);
        else if (value != P3_ESCAPE) record[length++] = value;
        escaped = !escaped && value == P3_ESCAPE;
    }
    if (length < P3_HEADER + 1 || record[0] != P3_START || record[length - 1] != P3_END) goto done;

    unsigned version = record[1];
    unsigned size = (unsigned)little_endian(record + 2, 2);
    unsigned crc = (unsigned)little_endian(record + 4, 2);
    unsigned flags = (unsigned)little_endian(record + 6, 2);
    unsigned type = (unsigned)little_endian(record + 8, 2);
    uint64_t transponder = 0, rtc = 0;
    unsigned strength = 0, hits = 0, passing_flags = 0;
    for (size_t at = P3_HEADER; at + 2 <= length - 1;) {
        unsigned tag = record[at], field = record[at + 1];
        const unsigned char *value = record + at + 2;
        if (at + 2 + field > length - 1) break;
        if (tag == TAG_TRANSPONDER) transponder = little_endian(value, field);
        else if (tag == TAG_RTC_TIME) rtc = little_endian(value, field);
        else if (tag == TAG_STRENGTH) strength = (unsigned)little_endian(value, field);
        else if (tag == TAG_HITS) hits = (unsigned)little_endian(value, field);
        else if (tag == TAG_FLAGS) passing_flags = (unsigned)little_endian(value, field);
        at += 2 + field;
    }

    json = malloc(512);
    if (!json) goto done;
    int written = snprintf(json, 512, "{\"msg\":\"%s\",\"version\":%u,\"length\":%u,\"crc\":%u,\"flags\":%u",
        record_name(type), version, size, crc, flags);
    if (type == 0x0001) {
        /* The real-time clock counts microseconds since 1970, in UTC. */
        time_t seconds = (time_t)(rtc / 1000000);
        struct tm utc;
        char stamp[32];
        gmtime_r(&seconds, &utc);
        strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", &utc);
        written += snprintf(json + written, 512 - written,
            ",\"transponder\":%llu,\"rtc_time\":\"%s.%06uZ\",\"strength\":%u,\"hits\":%u,\"low_battery\":%s",
            (unsigned long long)transponder, stamp, (unsigned)(rtc % 1000000), strength, hits,
            passing_flags & FLAG_LOW_BATTERY ? "true" : "false");
    }
    snprintf(json + written, 512 - written, "}");

done:
    free(record);
    return json;
}

void p3_free_string(char *text)
{
    free(text);
}
