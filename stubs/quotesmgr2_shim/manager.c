/*
 * Stand-in for the native quotes manager quotesmgr2_shim: errors, the proxy settings, the
 * manager, the instrument list and the catalog, read from a server folder that stands in for
 * the quotes server (instruments.csv and quotes.csv).
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

typedef struct InstrumentArray
{
	InstrumentData *items;
	int count;
} InstrumentArray;

static const char *const BASE_TIMEFRAMES[] = { "m1" };

Error *newError(int code, const char *format, ...)
{
	Error *error = calloc(1, sizeof(Error));
	va_list args;
	va_start(args, format);
	vsnprintf(error->message, sizeof(error->message), format, args);
	va_end(args);
	error->code = code;
	return error;
}

EXPORT const char *QuotesManagerError_getMessage(Error *error) { return error->message; }
EXPORT int QuotesManagerError_getCode(Error *error) { return error->code; }
EXPORT int QuotesManagerError_getSubCode(Error *error) { return error->subCode; }
EXPORT void QuotesManagerError_release(Error *error) { free(error); }

/*
 * The proxy of the server connection, as QuotesManagerFactory_setProxy keeps it. The server
 * folder needs no connection, so nothing else reads these settings.
 */
EXPORT struct
{
	char host[256];
	int port;
	char user[128];
	char password[128];
} standInProxy;

EXPORT void QuotesManagerFactory_setProxy(const char *host, int port, const char *user, const char *password)
{
	snprintf(standInProxy.host, sizeof(standInProxy.host), "%s", host ? host : "");
	standInProxy.port = port;
	snprintf(standInProxy.user, sizeof(standInProxy.user), "%s", user ? user : "");
	snprintf(standInProxy.password, sizeof(standInProxy.password), "%s", password ? password : "");
}

/* The host's part: a native manager over a server folder, with one reference. */
EXPORT Manager *QuotesManagerStandIn_create(const char *serverFolder)
{
	Manager *manager = calloc(1, sizeof(Manager));
	manager->refs = 1;
	pthread_mutex_init(&manager->lock, NULL);
	snprintf(manager->folder, sizeof(manager->folder), "%s", serverFolder ? serverFolder : "");
	return manager;
}

EXPORT Manager *QuotesManager_addRef(Manager *manager)
{
	__atomic_add_fetch(&manager->refs, 1, __ATOMIC_SEQ_CST);
	return manager;
}

static void freeInstruments(InstrumentData *instruments, int count)
{
	for (int i = 0; i < count; ++i)
		free(instruments[i].cache.items);
	free(instruments);
}

EXPORT void QuotesManager_release(Manager *manager)
{
	if (__atomic_sub_fetch(&manager->refs, 1, __ATOMIC_SEQ_CST) > 0)
		return;
	freeInstruments(manager->instruments, manager->instrumentCount);
	pthread_mutex_destroy(&manager->lock);
	free(manager);
}

static FILE *openServerFile(const char *folder, const char *name, Error **error)
{
	char path[4200];
	snprintf(path, sizeof(path), "%s/%s", folder, name);
	FILE *file = fopen(path, "r");
	if (!file)
		*error = newError(QuotesServerConnectionError, "Cannot reach the quotes server: %s", path);
	return file;
}

static Error *readInstruments(const char *folder, InstrumentData **instruments, int *count)
{
	Error *error = NULL;
	FILE *file = openServerFile(folder, "instruments.csv", &error);
	if (!file)
		return error;
	char line[1024];
	InstrumentData item;
	*instruments = NULL;
	*count = 0;
	while (fgets(line, sizeof(line), file))
	{
		memset(&item, 0, sizeof(item));
		if (sscanf(line, "%63[^;];%31[^;];%d;%lf;%d;%d;%d", item.name, item.currency, &item.precision,
				&item.pointSize, &item.type, &item.baseUnitSize, &item.multiplier) != 7)
			continue;
		*instruments = realloc(*instruments, (*count + 1) * sizeof(InstrumentData));
		(*instruments)[(*count)++] = item;
	}
	fclose(file);
	return NULL;
}

typedef void (*MinuteVisitor)(void *context, const char *instrument, const MinuteBar *minute);

static Error *readQuotes(const char *folder, MinuteVisitor visit, void *context)
{
	Error *error = NULL;
	FILE *file = openServerFile(folder, "quotes.csv", &error);
	if (!file)
		return error;
	char line[1024], instrument[64];
	int year, month, day, hour, minute;
	MinuteBar bar;
	while (fgets(line, sizeof(line), file))
	{
		if (sscanf(line, "%63[^;];%d-%d-%d %d:%d;%lf;%lf;%lf;%lf;%lf;%lf;%lf;%lf;%lf;%lf", instrument,
				&year, &month, &day, &hour, &minute, &bar.bid[0], &bar.bid[1], &bar.bid[2], &bar.bid[3],
				&bar.bid[4], &bar.ask[0], &bar.ask[1], &bar.ask[2], &bar.ask[3], &bar.ask[4]) != 16)
			continue;
		bar.time = dayNumber(year, month, day) * DAY_MS + (hour * 60 + minute) * MINUTE_MS;
		visit(context, instrument, &bar);
	}
	fclose(file);
	return NULL;
}

/* Widens the catalog of the instrument of the minute, in an InstrumentArray. */
static void catalogVisitor(void *instruments, const char *instrument, const MinuteBar *minute)
{
	InstrumentArray *array = instruments;
	for (int i = 0; i < array->count; ++i)
	{
		InstrumentData *item = &array->items[i];
		if (strcmp(item->name, instrument) != 0)
			continue;
		if (item->oldest == 0 || minute->time < item->oldest)
			item->oldest = minute->time;
		if (minute->time > item->latest)
			item->latest = minute->time;
	}
}

void addMinute(Minutes *minutes, const MinuteBar *minute)
{
	if (minutes->count == minutes->capacity)
	{
		minutes->capacity = minutes->capacity ? minutes->capacity * 2 : 256;
		minutes->items = realloc(minutes->items, minutes->capacity * sizeof(MinuteBar));
	}
	minutes->items[minutes->count++] = *minute;
}

typedef struct MinutesOf
{
	const char *instrument;
	Minutes *minutes;
} MinutesOf;

static void minutesVisitor(void *context, const char *instrument, const MinuteBar *minute)
{
	MinutesOf *of = context;
	if (strcmp(of->instrument, instrument) == 0)
		addMinute(of->minutes, minute);
}

Error *readMinutes(const char *folder, const char *instrument, Minutes *minutes)
{
	MinutesOf of = { instrument, minutes };
	return readQuotes(folder, minutesVisitor, &of);
}

/* Rebuilds the instrument list from the server, keeping the cache of each instrument that stays. */
Error *updateInstruments(Manager *manager)
{
	InstrumentArray array = { NULL, 0 };
	Error *error = readInstruments(manager->folder, &array.items, &array.count);
	if (!error)
		error = readQuotes(manager->folder, catalogVisitor, &array);
	if (error)
	{
		free(array.items);
		return error;
	}
	pthread_mutex_lock(&manager->lock);
	for (int i = 0; i < array.count; ++i)
	{
		InstrumentData *old = lookup(manager, array.items[i].name, NULL, NULL, NULL, NULL);
		if (!old)
			continue;
		array.items[i].cache = old->cache;
		array.items[i].catalogUpdated = old->catalogUpdated;
		old->cache.items = NULL;
	}
	freeInstruments(manager->instruments, manager->instrumentCount);
	manager->instruments = array.items;
	manager->instrumentCount = array.count;
	manager->instrumentsUpdated = true;
	pthread_mutex_unlock(&manager->lock);
	return NULL;
}

/* Reads the catalog of one instrument from the server again. */
Error *updateQuotesCatalog(Manager *manager, const char *instrument)
{
	InstrumentData item = { 0 };
	InstrumentArray array = { &item, 1 };
	snprintf(item.name, sizeof(item.name), "%s", instrument);
	Error *error = readQuotes(manager->folder, catalogVisitor, &array);
	if (error)
		return error;
	pthread_mutex_lock(&manager->lock);
	InstrumentData *data = lookup(manager, instrument, NULL, NULL, NULL, &error);
	if (data)
	{
		data->oldest = item.oldest;
		data->latest = item.latest;
		data->catalogUpdated = true;
	}
	pthread_mutex_unlock(&manager->lock);
	return error;
}

/* Finds the instrument of the updated list and parses the timeframe (when one is given). */
InstrumentData *lookup(Manager *manager, const char *instrument, const char *timeframe,
	int *unit, int *length, Error **error)
{
	int parsedUnit, parsedLength;
	if (timeframe && !parsePeriod(timeframe, &parsedUnit, &parsedLength))
	{
		if (error)
			*error = newError(BadArgument, "Unknown timeframe: %s", timeframe);
		return NULL;
	}
	if (unit)
		*unit = parsedUnit;
	if (length)
		*length = parsedLength;
	for (int i = 0; instrument && i < manager->instrumentCount; ++i)
		if (strcmp(manager->instruments[i].name, instrument) == 0)
			return &manager->instruments[i];
	if (error)
		*error = newError(BadArgument, "Unknown instrument: %s", instrument ? instrument : "(null)");
	return NULL;
}

EXPORT bool QuotesManager_areInstrumentsUpdated(Manager *manager, Error **error)
{
	(void)error;
	pthread_mutex_lock(&manager->lock);
	bool updated = manager->instrumentsUpdated;
	pthread_mutex_unlock(&manager->lock);
	return updated;
}

EXPORT bool QuotesManager_isQuotesCatalogUpdated(Manager *manager, const char *instrument, const char *timeframe, Error **error)
{
	pthread_mutex_lock(&manager->lock);
	InstrumentData *data = lookup(manager, instrument, timeframe, NULL, NULL, error);
	bool updated = data && data->catalogUpdated;
	pthread_mutex_unlock(&manager->lock);
	return updated;
}

static double catalogDate(Manager *manager, const char *instrument, const char *timeframe, bool latest, Error **error)
{
	pthread_mutex_lock(&manager->lock);
	InstrumentData *data = lookup(manager, instrument, timeframe, NULL, NULL, error);
	long long date = !data ? 0 : latest ? data->latest : data->oldest;
	pthread_mutex_unlock(&manager->lock);
	return fromMs(date);
}

EXPORT double QuotesManager_getOldestQuoteDate(Manager *manager, const char *instrument, const char *timeframe, Error **error)
{
	return catalogDate(manager, instrument, timeframe, false, error);
}

EXPORT double QuotesManager_getLatestQuoteDate(Manager *manager, const char *instrument, const char *timeframe, Error **error)
{
	return catalogDate(manager, instrument, timeframe, true, error);
}

EXPORT int QuotesManager_getWeekendCandleMode(Manager *manager) { return __atomic_load_n(&manager->weekendMode, __ATOMIC_SEQ_CST); }
EXPORT void QuotesManager_setWeekendCandleMode(Manager *manager, int mode) { __atomic_store_n(&manager->weekendMode, mode, __ATOMIC_SEQ_CST); }
EXPORT int QuotesManager_getOpenPriceCandlesMode(Manager *manager) { return __atomic_load_n(&manager->openPriceMode, __ATOMIC_SEQ_CST); }
EXPORT void QuotesManager_setOpenPriceCandlesMode(Manager *manager, int mode) { __atomic_store_n(&manager->openPriceMode, mode, __ATOMIC_SEQ_CST); }

EXPORT void QuotesManager_setStorageLimit(Manager *manager, long long bytes, Error **error)
{
	if (bytes < 0)
	{
		*error = newError(BadArgument, "The storage limit is negative: %lld", bytes);
		return;
	}
	pthread_mutex_lock(&manager->lock);
	manager->storageLimit = bytes;
	pthread_mutex_unlock(&manager->lock);
}

EXPORT long long QuotesManager_getStorageLimit(Manager *manager, Error **error)
{
	(void)error;
	pthread_mutex_lock(&manager->lock);
	long long bytes = manager->storageLimit;
	pthread_mutex_unlock(&manager->lock);
	return bytes;
}

/* The instrument list that getInstruments hands out: copies, without the caches. */
EXPORT InstrumentArray *QuotesManager_getInstruments(Manager *manager, Error **error)
{
	InstrumentArray *array = NULL;
	pthread_mutex_lock(&manager->lock);
	if (!manager->instrumentsUpdated)
		*error = newError(OtherError, "The instruments are not updated yet");
	else
	{
		array = calloc(1, sizeof(InstrumentArray));
		array->count = manager->instrumentCount;
		array->items = calloc(array->count ? array->count : 1, sizeof(InstrumentData));
		for (int i = 0; i < array->count; ++i)
		{
			array->items[i] = manager->instruments[i];
			memset(&array->items[i].cache, 0, sizeof(Minutes));
		}
	}
	pthread_mutex_unlock(&manager->lock);
	return array;
}

EXPORT int QuotesManagerInstruments_size(InstrumentArray *array) { return array->count; }

EXPORT InstrumentData *QuotesManagerInstruments_get(InstrumentArray *array, int index)
{
	if (index < 0 || index >= array->count)
		return NULL;
	InstrumentData *item = malloc(sizeof(InstrumentData));
	*item = array->items[index];
	return item;
}

EXPORT void QuotesManagerInstruments_release(InstrumentArray *array)
{
	free(array->items);
	free(array);
}

EXPORT void QuotesManagerInstrument_release(InstrumentData *item) { free(item); }
EXPORT const char *QuotesManagerInstrument_getName(InstrumentData *item) { return item->name; }
EXPORT const char *QuotesManagerInstrument_getContractCurrency(InstrumentData *item) { return item->currency; }
EXPORT int QuotesManagerInstrument_getPrecision(InstrumentData *item) { return item->precision; }
EXPORT double QuotesManagerInstrument_getPointSize(InstrumentData *item) { return item->pointSize; }
EXPORT int QuotesManagerInstrument_getInstrumentType(InstrumentData *item) { return item->type; }
EXPORT int QuotesManagerInstrument_getBaseUnitSize(InstrumentData *item) { return item->baseUnitSize; }
EXPORT int QuotesManagerInstrument_getContractMultiplier(InstrumentData *item) { return item->multiplier; }

EXPORT double QuotesManagerInstrument_getOldestQuoteDate(InstrumentData *item, const char *baseTimeframe)
{
	return baseTimeframe && strcmp(baseTimeframe, BASE_TIMEFRAMES[0]) == 0 ? fromMs(item->oldest) : 0;
}

EXPORT double QuotesManagerInstrument_getLatestQuoteDate(InstrumentData *item, const char *baseTimeframe)
{
	return baseTimeframe && strcmp(baseTimeframe, BASE_TIMEFRAMES[0]) == 0 ? fromMs(item->latest) : 0;
}

/* A base-timeframe list is the fixed list of the server's timeframes; only its handle is freed. */
EXPORT const char *const *QuotesManager_getBaseTimeframes(Manager *manager)
{
	(void)manager;
	return BASE_TIMEFRAMES;
}

EXPORT const char *const *QuotesManagerInstrument_getBaseTimeframes(InstrumentData *item)
{
	(void)item;
	return BASE_TIMEFRAMES;
}

EXPORT int QuotesManagerBaseTimeframes_size(const char *const *list)
{
	(void)list;
	return sizeof(BASE_TIMEFRAMES) / sizeof(BASE_TIMEFRAMES[0]);
}

EXPORT char *QuotesManagerBaseTimeframes_get(const char *const *list, int index)
{
	return index >= 0 && index < QuotesManagerBaseTimeframes_size(list) ? strdup(list[index]) : NULL;
}

EXPORT void QuotesManagerBaseTimeframes_release(const char *const *list) { (void)list; }
EXPORT void QuotesManagerBaseTimeframe_release(char *timeframe) { free(timeframe); }
