/*
 * Stand-in for the native quotes manager quotesmgr2_shim and the quotes server behind it:
 * the declarations that its files share. The server is a folder of two CSV files,
 * instruments.csv and quotes.csv; the cache is in memory.
 */
#ifndef STANDIN_H
#define STANDIN_H

#include <pthread.h>
#include <stdbool.h>

#define EXPORT __attribute__((visibility("default")))

/* In the order of QuotesManagerError.ErrorCode. */
enum ErrorCode { Locked, QuotesCatalogBusy, QuotesCacheBusy, QuotesCacheCorrupted,
	QuotesServerConnectionError, LoadingError, QuotesLoaderError, QuotesNotFound,
	BadArgument, OtherError, LimitReached };

/* In the order of CandlePeriod.Unit. */
enum Unit { Tick, Minute, Hour, Day, Week, Month };

/* In the order of Task.TaskType. */
enum TaskKind { UpdateInstrumentsKind, UpdateQuotesCatalogKind, PrepareQuotesKind,
	ReceiveBarQuotesKind, RemoveQuotesKind };

enum { WeekendCandleHide, WeekendCandleShow, WeekendCandleMergeToNextWeek };
enum { OpenPricePrevClose, OpenPriceFirstTick };

#define MINUTE_MS 60000LL
#define HOUR_MS 3600000LL
#define DAY_MS 86400000LL
/* The trading day and week of the bars that receive-bar tasks build. */
#define BAR_DAY_OFFSET (-7)
#define BAR_WEEK_OFFSET 0

typedef struct Error
{
	char message[256];
	int code;
	int subCode;
} Error;

/* A minute bar: milliseconds since the OLE epoch, then open, high, low, close and volume. */
typedef struct MinuteBar
{
	long long time;
	double bid[5];
	double ask[5];
} MinuteBar;

typedef struct Minutes
{
	MinuteBar *items;
	int count;
	int capacity;
} Minutes;

typedef struct InstrumentData
{
	char name[64];
	char currency[32];
	int precision;
	double pointSize;
	int type;
	int baseUnitSize;
	int multiplier;
	long long oldest;	/* the catalog: the oldest and latest minute on the server, 0 for none */
	long long latest;
	bool catalogUpdated;
	Minutes cache;
} InstrumentData;

typedef struct Manager
{
	int refs;
	pthread_mutex_t lock;	/* guards everything below */
	char folder[4096];
	int weekendMode;
	int openPriceMode;
	long long storageLimit;
	bool instrumentsUpdated;
	InstrumentData *instruments;
	int instrumentCount;
} Manager;

typedef struct Callback
{
	int refs;
	bool suppressed;
	pthread_mutex_t lock;	/* recursive: held while a call runs, so suppressing waits for it */
	void (*update)(void *task, Error *error);
	void (*failed)(void *task, Error *error);
	void (*completed)(void *task);
	void (*barsCompleted)(void *task, double lastMinute, double lastMinuteVolume);
	void (*canceled)(void *task);
	void (*bar)(void *task, double date, double bidOpen, double bidHigh, double bidLow,
		double bidClose, double bidVolume, double askOpen, double askHigh, double askLow,
		double askClose, double askVolume);
} Callback;

typedef struct Task
{
	int refs;
	int kind;
	Manager *manager;
	Callback *callback;
	bool executed;
	bool canceled;
	char instrument[64];
	char timeframe[16];
	long long start;
	long long end;
	int quotesCount;
	int *years;
	int yearsCount;
	Minutes load;	/* prepare: the server minutes that the subtasks copy into the cache */
	int totalSubtasks;
} Task;

Error *newError(int code, const char *format, ...);

/* manager.c: the manager, the server folder and the instruments; lookup needs the manager's lock. */
Manager *QuotesManager_addRef(Manager *manager);
void QuotesManager_release(Manager *manager);
int QuotesManager_getWeekendCandleMode(Manager *manager);
int QuotesManager_getOpenPriceCandlesMode(Manager *manager);
Error *updateInstruments(Manager *manager);
Error *updateQuotesCatalog(Manager *manager, const char *instrument);
Error *readMinutes(const char *folder, const char *instrument, Minutes *minutes);
InstrumentData *lookup(Manager *manager, const char *instrument, const char *timeframe,
	int *unit, int *length, Error **error);
void addMinute(Minutes *minutes, const MinuteBar *minute);

/* candle.c: times in milliseconds since the OLE epoch. */
long long toMs(double oleDate);
double fromMs(long long ms);
bool parsePeriod(const char *name, int *unit, int *length);
bool candle(long long time, int unit, int length, int hourOffset, int weekOffset,
	long long *start, long long *end);
bool nonTrading(long long time, int hourOffset, long long *lastEnd);
long long dayNumber(int year, int month, int day);
int yearOf(long long time);

/* tasks.c: the calls of a task's callback object; each frees the error that it is given. */
bool stopIfCanceled(Task *task);
void callUpdate(Task *task, Error *error);
void callFailed(Task *task, Error *error);
void callCompleted(Task *task);
void callBar(Task *task, long long time, const double *bid, const double *ask);
void callBarsCompleted(Task *task, long long lastMinute, double lastMinuteVolume);

/* quotes.c: the prepare, receive and remove tasks; prepareLoad counts a prepare task's subtasks. */
Error *prepareLoad(Task *task);
void prepareQuotes(Task *task);
void receiveBarQuotes(Task *task);
void removeQuotes(Task *task);

#endif
