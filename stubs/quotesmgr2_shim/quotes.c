/*
 * Stand-in for the native quotes manager quotesmgr2_shim: the cache of minute quotes, the work
 * of the prepare-quotes, receive-bar-quotes and remove-quotes tasks, the prepared status and
 * the data size.
 */
#include <stdlib.h>
#include <string.h>
#include "standin.h"

#define MINUTE_BYTES ((long long)sizeof(MinuteBar))
#define INTERVAL_MS (15 * MINUTE_MS)

/* In the order of QuotesManager.QuotesPreparedStatus. */
enum { QuotesPrepared, QuotesPrepareRequired, NoQuotes, OutOfCatalogRange };

/* The index of the first minute at or after the time. */
static int firstFrom(const Minutes *minutes, long long time)
{
	int low = 0, high = minutes->count;
	while (low < high)
	{
		int middle = (low + high) / 2;
		if (minutes->items[middle].time < time)
			low = middle + 1;
		else
			high = middle;
	}
	return low;
}

static bool isCached(const Minutes *cache, long long time)
{
	int index = firstFrom(cache, time);
	return index < cache->count && cache->items[index].time == time;
}

/* The indexes of the first minute of the year and of the first after it. */
static void yearIndexes(const Minutes *minutes, int year, int *first, int *next)
{
	*first = firstFrom(minutes, dayNumber(year, 1, 1) * DAY_MS);
	*next = firstFrom(minutes, dayNumber(year + 1, 1, 1) * DAY_MS);
}

static int countInYear(const Minutes *minutes, int year)
{
	int first, next;
	yearIndexes(minutes, year, &first, &next);
	return next - first;
}

/* The quotesCount rule: the start moves back until [start, end] holds quotesCount bars of the
   timeframe, as far as the minutes reach. */
static long long rangeStart(const Minutes *minutes, long long start, long long end, int quotesCount,
	int unit, int length)
{
	long long candleStart, candleEnd, earliest = start;
	int candles = 0;
	for (int i = firstFrom(minutes, end + 1) - 1; quotesCount > 0 && i >= 0; --i)
	{
		candle(minutes->items[i].time, unit, length, BAR_DAY_OFFSET, BAR_WEEK_OFFSET, &candleStart, &candleEnd);
		if (candles > 0 && candleStart == earliest)
			continue;
		if (candles == quotesCount)
			break;
		++candles;
		earliest = candleStart;
	}
	return earliest < start ? earliest : start;
}

/* Collects the server minutes of [start, end] that the cache lacks into missing (when given);
   returns the number of 15-minute intervals that hold them. */
static int missingMinutes(const Minutes *server, const Minutes *cache, long long start, long long end,
	Minutes *missing)
{
	int intervals = 0;
	long long interval = 0;
	for (int i = firstFrom(server, start); i < server->count && server->items[i].time <= end; ++i)
	{
		const MinuteBar *minute = &server->items[i];
		if (isCached(cache, minute->time))
			continue;
		if (missing)
			addMinute(missing, minute);
		if (intervals == 0 || minute->time / INTERVAL_MS != interval)
		{
			++intervals;
			interval = minute->time / INTERVAL_MS;
		}
	}
	return intervals;
}

/* Compares the range, after the quotesCount rule, with the server's minutes, the catalog and the
   cache: the prepared status, the subtasks of a prepare task and the minutes that it loads. */
static Error *examine(Manager *manager, const char *instrument, const char *timeframe, long long start,
	long long end, int quotesCount, int *status, int *subtasks, Minutes *missing)
{
	Minutes server = { 0 };
	int unit, length;
	Error *error = readMinutes(manager->folder, instrument, &server);
	if (!error)
	{
		pthread_mutex_lock(&manager->lock);
		InstrumentData *data = lookup(manager, instrument, timeframe, &unit, &length, &error);
		if (data)
		{
			start = rangeStart(&server, start, end, quotesCount, unit, length);
			*subtasks = missingMinutes(&server, &data->cache, start, end, missing);
			if (end < data->oldest || start > data->latest)
				*status = OutOfCatalogRange;
			else if (firstFrom(&server, start) == firstFrom(&server, end + 1))
				*status = NoQuotes;
			else
				*status = *subtasks ? QuotesPrepareRequired : QuotesPrepared;
		}
		pthread_mutex_unlock(&manager->lock);
	}
	free(server.items);
	return error;
}

EXPORT int QuotesManager_areQuotesPreparedStatus(Manager *manager, const char *instrument, double startDate,
	double endDate, int quotesCount, const char *timeframe, int *amountToLoad, Error **error)
{
	int status = NoQuotes, subtasks = 0;
	*error = examine(manager, instrument, timeframe, toMs(startDate), toMs(endDate), quotesCount, &status,
		&subtasks, NULL);
	if (status == QuotesPrepareRequired)
		*amountToLoad = subtasks;
	return status;
}

EXPORT bool QuotesManager_areQuotesPreparedBool(Manager *manager, const char *instrument, double startDate,
	double endDate, int quotesCount, const char *timeframe, Error **error)
{
	int amountToLoad = 0;
	return QuotesManager_areQuotesPreparedStatus(manager, instrument, startDate, endDate, quotesCount,
		timeframe, &amountToLoad, error) == QuotesPrepared;
}

EXPORT long long QuotesManager_getDataSize(Manager *manager, const char *instrument, const char *timeframe,
	int year, Error **error)
{
	pthread_mutex_lock(&manager->lock);
	InstrumentData *data = lookup(manager, instrument, timeframe, NULL, NULL, error);
	long long bytes = data ? countInYear(&data->cache, year) * MINUTE_BYTES : 0;
	pthread_mutex_unlock(&manager->lock);
	return bytes;
}

Error *prepareLoad(Task *task)
{
	int status;
	return examine(task->manager, task->instrument, task->timeframe, task->start, task->end,
		task->quotesCount, &status, &task->totalSubtasks, &task->load);
}

static long long cachedBytes(const Manager *manager)
{
	long long bytes = 0;
	for (int i = 0; i < manager->instrumentCount; ++i)
		bytes += manager->instruments[i].cache.count * MINUTE_BYTES;
	return bytes;
}

static void insertMinute(Minutes *cache, const MinuteBar *minute)
{
	int index = firstFrom(cache, minute->time);
	if (index < cache->count && cache->items[index].time == minute->time)
		return;
	addMinute(cache, minute);
	memmove(&cache->items[index + 1], &cache->items[index], (cache->count - 1 - index) * sizeof(MinuteBar));
	cache->items[index] = *minute;
}

/* Each subtask copies the minutes of one 15-minute interval into the cache, unless the storage
   limit would be passed. */
void prepareQuotes(Task *task)
{
	Manager *manager = task->manager;
	const Minutes *load = &task->load;
	for (int first = 0, next; first < load->count; first = next)
	{
		long long interval = load->items[first].time / INTERVAL_MS;
		for (next = first + 1; next < load->count && load->items[next].time / INTERVAL_MS == interval; ++next)
			;
		if (stopIfCanceled(task))
			return;
		Error *error = NULL;
		pthread_mutex_lock(&manager->lock);
		InstrumentData *data = lookup(manager, task->instrument, NULL, NULL, NULL, &error);
		int added = 0;
		for (int i = first; data && i < next; ++i)
			added += !isCached(&data->cache, load->items[i].time);
		if (data && manager->storageLimit > 0 && cachedBytes(manager) + added * MINUTE_BYTES > manager->storageLimit)
			error = newError(LimitReached, "The storage limit of %lld bytes is reached", manager->storageLimit);
		for (int i = first; data && !error && i < next; ++i)
			insertMinute(&data->cache, &load->items[i]);
		pthread_mutex_unlock(&manager->lock);
		bool stop = error != NULL;
		callUpdate(task, error);
		if (stop)
			break;
	}
	if (!stopIfCanceled(task))
		callCompleted(task);
}

/* Delivers a bar, its open by the open price mode; false when the task is canceled. */
static bool deliver(Task *task, MinuteBar *bar, const MinuteBar *previous, int openPriceMode)
{
	if (stopIfCanceled(task))
		return false;
	if (previous && openPriceMode == OpenPricePrevClose)
	{
		bar->bid[0] = previous->bid[3];
		bar->ask[0] = previous->ask[3];
	}
	callBar(task, bar->time, bar->bid, bar->ask);
	return true;
}

static void buildBars(Task *task, const Minutes *minutes, int unit, int length, int weekendMode, int openPriceMode)
{
	MinuteBar bar, previous;
	const MinuteBar *last = NULL;
	int delivered = 0;
	for (int i = 0; i < minutes->count; ++i)
	{
		const MinuteBar *minute = &minutes->items[i];
		long long time = minute->time, start, end, lastEnd;
		if (weekendMode != WeekendCandleShow && nonTrading(time, BAR_DAY_OFFSET, &lastEnd))
		{
			if (weekendMode == WeekendCandleHide)
				continue;
			time = lastEnd;
		}
		candle(time, unit, length, BAR_DAY_OFFSET, BAR_WEEK_OFFSET, &start, &end);
		if (last && start == bar.time)
		{
			for (int side = 0; side < 2; ++side)
			{
				double *to = side ? bar.ask : bar.bid;
				const double *from = side ? minute->ask : minute->bid;
				to[1] = from[1] > to[1] ? from[1] : to[1];
				to[2] = from[2] < to[2] ? from[2] : to[2];
				to[3] = from[3];
				to[4] += from[4];
			}
		}
		else
		{
			if (last)
			{
				if (!deliver(task, &bar, delivered++ ? &previous : NULL, openPriceMode))
					return;
				previous = bar;
			}
			bar = *minute;
			bar.time = start;
		}
		last = minute;
	}
	if (!last)
		callFailed(task, newError(QuotesNotFound, "No cached quotes of %s in the range", task->instrument));
	else if (deliver(task, &bar, delivered ? &previous : NULL, openPriceMode) && !stopIfCanceled(task))
		callBarsCompleted(task, last->time, last->bid[4]);
}

/* Builds the bars of the timeframe from the cached minutes of the range. */
void receiveBarQuotes(Task *task)
{
	Manager *manager = task->manager;
	Minutes minutes = { 0 };
	int unit = Minute, length = 1;
	Error *error = NULL;
	pthread_mutex_lock(&manager->lock);
	InstrumentData *data = lookup(manager, task->instrument, task->timeframe, &unit, &length, &error);
	if (data)
	{
		const Minutes *cache = &data->cache;
		long long start = rangeStart(cache, task->start, task->end, task->quotesCount, unit, length);
		for (int i = firstFrom(cache, start); i < cache->count && cache->items[i].time <= task->end; ++i)
			addMinute(&minutes, &cache->items[i]);
	}
	pthread_mutex_unlock(&manager->lock);
	if (error)
		callFailed(task, error);
	else
		buildBars(task, &minutes, unit, length, QuotesManager_getWeekendCandleMode(manager),
			QuotesManager_getOpenPriceCandlesMode(manager));
	free(minutes.items);
}

EXPORT int RemoveQuotesTask_getTotalSubtasks(Task *task)
{
	Manager *manager = task->manager;
	pthread_mutex_lock(&manager->lock);
	InstrumentData *data = lookup(manager, task->instrument, NULL, NULL, NULL, NULL);
	int total = data && task->yearsCount == 0 ? data->cache.count : 0;
	for (int i = 0; data && i < task->yearsCount; ++i)
		total += countInYear(&data->cache, task->years[i]);
	pthread_mutex_unlock(&manager->lock);
	return total;
}

/* Removes the cached minutes of the task's years (of every cached year, when none is given),
   a year at a time. */
void removeQuotes(Task *task)
{
	Manager *manager = task->manager;
	int *years = task->years, count = task->yearsCount;
	if (count == 0)
	{
		years = NULL;
		pthread_mutex_lock(&manager->lock);
		InstrumentData *data = lookup(manager, task->instrument, NULL, NULL, NULL, NULL);
		for (int i = 0; data && i < data->cache.count; ++i)
		{
			int year = yearOf(data->cache.items[i].time);
			if (count > 0 && years[count - 1] == year)
				continue;
			years = realloc(years, (count + 1) * sizeof(int));
			years[count++] = year;
		}
		pthread_mutex_unlock(&manager->lock);
	}
	bool canceled = false;
	for (int i = 0; i < count; ++i)
	{
		if ((canceled = stopIfCanceled(task)))
			break;
		pthread_mutex_lock(&manager->lock);
		InstrumentData *data = lookup(manager, task->instrument, NULL, NULL, NULL, NULL);
		if (data)
		{
			Minutes *cache = &data->cache;
			int first, next;
			yearIndexes(cache, years[i], &first, &next);
			memmove(&cache->items[first], &cache->items[next], (cache->count - next) * sizeof(MinuteBar));
			cache->count -= next - first;
		}
		pthread_mutex_unlock(&manager->lock);
		callUpdate(task, NULL);
	}
	if (years != task->years)
		free(years);
	if (!canceled && !stopIfCanceled(task))
		callCompleted(task);
}
