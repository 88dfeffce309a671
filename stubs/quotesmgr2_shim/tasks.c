/*
 * Stand-in for the native quotes manager quotesmgr2_shim: callback objects, the five tasks,
 * their execution on worker threads and their cancellation.
 */
#include <stdlib.h>
#include <string.h>
#include "standin.h"

/* A callback object with the function pointers that its kind of task calls. */
static Callback *newCallback(void *update, void *onFailed, void *onCompleted, void *onCanceled)
{
	Callback *callback = calloc(1, sizeof(Callback));
	pthread_mutexattr_t attributes;
	pthread_mutexattr_init(&attributes);
	pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(&callback->lock, &attributes);
	pthread_mutexattr_destroy(&attributes);
	callback->refs = 1;
	callback->update = update;
	callback->failed = onFailed;
	callback->completed = onCompleted;
	callback->canceled = onCanceled;
	return callback;
}

static void releaseCallback(Callback *callback)
{
	if (__atomic_sub_fetch(&callback->refs, 1, __ATOMIC_SEQ_CST) > 0)
		return;
	pthread_mutex_destroy(&callback->lock);
	free(callback);
}

static void suppressCallbacks(Callback *callback)
{
	pthread_mutex_lock(&callback->lock);
	callback->suppressed = true;
	pthread_mutex_unlock(&callback->lock);
}

EXPORT Callback *UpdateInstrumentsCallback_create(void *onFailed, void *onCompleted, void *onCanceled)
{
	return newCallback(NULL, onFailed, onCompleted, onCanceled);
}

EXPORT Callback *UpdateQuotesCatalogCallback_create(void *onFailed, void *onCompleted, void *onCanceled)
{
	return newCallback(NULL, onFailed, onCompleted, onCanceled);
}

EXPORT Callback *PrepareQuotesCallback_create(void *update, void *onCompleted, void *onCanceled)
{
	return newCallback(update, NULL, onCompleted, onCanceled);
}

EXPORT Callback *RemoveQuotesCallback_create(void *update, void *onCompleted, void *onCanceled)
{
	return newCallback(update, NULL, onCompleted, onCanceled);
}

EXPORT Callback *ReceiveBarQuotesCallback_create(void *nextBarQuote, void *onFailed, void *onCompleted, void *onCanceled)
{
	Callback *callback = newCallback(NULL, onFailed, NULL, onCanceled);
	callback->bar = nextBarQuote;
	callback->barsCompleted = onCompleted;
	return callback;
}

EXPORT void UpdateInstrumentsCallback_release(Callback *callback) { releaseCallback(callback); }
EXPORT void UpdateQuotesCatalogCallback_release(Callback *callback) { releaseCallback(callback); }
EXPORT void PrepareQuotesCallback_release(Callback *callback) { releaseCallback(callback); }
EXPORT void RemoveQuotesCallback_release(Callback *callback) { releaseCallback(callback); }
EXPORT void ReceiveBarQuotesCallback_release(Callback *callback) { releaseCallback(callback); }
EXPORT void UpdateInstrumentsCallback_suppressCallbacks(Callback *callback) { suppressCallbacks(callback); }
EXPORT void UpdateQuotesCatalogCallback_suppressCallbacks(Callback *callback) { suppressCallbacks(callback); }
EXPORT void PrepareQuotesCallback_suppressCallbacks(Callback *callback) { suppressCallbacks(callback); }
EXPORT void RemoveQuotesCallback_suppressCallbacks(Callback *callback) { suppressCallbacks(callback); }
EXPORT void ReceiveBarQuotesCallback_suppressCallbacks(Callback *callback) { suppressCallbacks(callback); }

/* Calls a function of the task's callback object unless its callbacks are suppressed. */
#define CALL(task, function, ...) do { \
		Callback *callback_ = (task)->callback; \
		pthread_mutex_lock(&callback_->lock); \
		if (!callback_->suppressed && callback_->function) \
			callback_->function(__VA_ARGS__); \
		pthread_mutex_unlock(&callback_->lock); \
	} while (0)

void callUpdate(Task *task, Error *error)
{
	CALL(task, update, task, error);
	free(error);
}

void callFailed(Task *task, Error *error)
{
	CALL(task, failed, task, error);
	free(error);
}

void callCompleted(Task *task)
{
	CALL(task, completed, task);
}

void callBar(Task *task, long long time, const double *bid, const double *ask)
{
	CALL(task, bar, task, fromMs(time), bid[0], bid[1], bid[2], bid[3], bid[4],
		ask[0], ask[1], ask[2], ask[3], ask[4]);
}

void callBarsCompleted(Task *task, long long lastMinute, double lastMinuteVolume)
{
	CALL(task, barsCompleted, task, fromMs(lastMinute), lastMinuteVolume);
}

/* A step of a task: a canceled task ends here with onTaskCanceled. */
bool stopIfCanceled(Task *task)
{
	if (!__atomic_load_n(&task->canceled, __ATOMIC_SEQ_CST))
		return false;
	CALL(task, canceled, task);
	return true;
}

/* Checks the arguments; the task keeps the manager and the callback object until it is freed. */
static Task *newTask(int kind, Manager *manager, const char *instrument, const char *timeframe,
	Callback *callback, Error **error)
{
	if (!callback)
	{
		*error = newError(BadArgument, "The callback is not set");
		return NULL;
	}
	if (kind != UpdateInstrumentsKind)
	{
		pthread_mutex_lock(&manager->lock);
		bool known = lookup(manager, instrument, timeframe, NULL, NULL, error) != NULL;
		pthread_mutex_unlock(&manager->lock);
		if (!known)
			return NULL;
	}
	Task *task = calloc(1, sizeof(Task));
	task->refs = 1;
	task->kind = kind;
	task->manager = QuotesManager_addRef(manager);
	__atomic_add_fetch(&callback->refs, 1, __ATOMIC_SEQ_CST);
	task->callback = callback;
	if (instrument)
		strncpy(task->instrument, instrument, sizeof(task->instrument) - 1);
	if (timeframe)
		strncpy(task->timeframe, timeframe, sizeof(task->timeframe) - 1);
	return task;
}

static void releaseTask(Task *task)
{
	if (__atomic_sub_fetch(&task->refs, 1, __ATOMIC_SEQ_CST) > 0)
		return;
	QuotesManager_release(task->manager);
	releaseCallback(task->callback);
	free(task->years);
	free(task->load.items);
	free(task);
}

EXPORT Task *QuotesManager_createUpdateInstrumentsTask(Manager *manager, Callback *callback, Error **error)
{
	return newTask(UpdateInstrumentsKind, manager, NULL, NULL, callback, error);
}

EXPORT Task *QuotesManager_createUpdateQuotesCatalogTask(Manager *manager, const char *instrument,
	const char *timeframe, Callback *callback, Error **error)
{
	return newTask(UpdateQuotesCatalogKind, manager, instrument, timeframe, callback, error);
}

EXPORT Task *QuotesManager_createRemoveQuotesTask(Manager *manager, const char *instrument,
	const char *timeframe, Callback *callback, Error **error)
{
	return newTask(RemoveQuotesKind, manager, instrument, timeframe, callback, error);
}

static Task *newRangeTask(int kind, Manager *manager, const char *instrument, double startDate,
	double endDate, int quotesCount, const char *timeframe, Callback *callback, Error **error)
{
	Task *task = newTask(kind, manager, instrument, timeframe, callback, error);
	if (!task)
		return NULL;
	task->start = toMs(startDate);
	task->end = toMs(endDate);
	task->quotesCount = quotesCount;
	return task;
}

EXPORT Task *QuotesManager_createPrepareQuotesTask(Manager *manager, const char *instrument,
	double startDate, double endDate, int quotesCount, const char *timeframe, Callback *callback, Error **error)
{
	Task *task = newRangeTask(PrepareQuotesKind, manager, instrument, startDate, endDate, quotesCount,
		timeframe, callback, error);
	Error *loadError = task ? prepareLoad(task) : NULL;
	if (loadError)
	{
		releaseTask(task);
		*error = loadError;
		return NULL;
	}
	return task;
}

EXPORT int PrepareQuotesTask_getTotalSubtasks(Task *task) { return task->totalSubtasks; }

EXPORT Task *QuotesManager_createReceiveBarQuotesTask(Manager *manager, const char *instrument,
	double startDate, double endDate, int quotesCount, const char *timeframe, Callback *callback, Error **error)
{
	return newRangeTask(ReceiveBarQuotesKind, manager, instrument, startDate, endDate, quotesCount,
		timeframe, callback, error);
}

EXPORT void UpdateInstrumentsTask_release(Task *task) { releaseTask(task); }
EXPORT void UpdateQuotesCatalogTask_release(Task *task) { releaseTask(task); }
EXPORT void PrepareQuotesTask_release(Task *task) { releaseTask(task); }
EXPORT void ReceiveBarQuotesTask_release(Task *task) { releaseTask(task); }
EXPORT void RemoveQuotesTask_release(Task *task) { releaseTask(task); }

EXPORT void RemoveQuotesTask_addYear(Task *task, int year)
{
	task->years = realloc(task->years, (task->yearsCount + 1) * sizeof(int));
	task->years[task->yearsCount++] = year;
}

EXPORT int RemoveQuotesTask_getYear(Task *task, int index)
{
	return index >= 0 && index < task->yearsCount ? task->years[index] : 0;
}

EXPORT int RemoveQuotesTask_getYearsCount(Task *task) { return task->yearsCount; }

/* Ends an update task with its error, or with completion unless it is canceled. */
static void endUpdate(Task *task, Error *error)
{
	if (error)
		callFailed(task, error);
	else if (!stopIfCanceled(task))
		callCompleted(task);
}

/* The worker thread of a task: every task ends with one of completed, failed or canceled. */
static void *runTask(void *argument)
{
	Task *task = argument;
	if (!stopIfCanceled(task))
	{
		switch (task->kind)
		{
		case UpdateInstrumentsKind:
			endUpdate(task, updateInstruments(task->manager));
			break;
		case UpdateQuotesCatalogKind:
			endUpdate(task, updateQuotesCatalog(task->manager, task->instrument));
			break;
		case PrepareQuotesKind:
			prepareQuotes(task);
			break;
		case ReceiveBarQuotesKind:
			receiveBarQuotes(task);
			break;
		default:
			removeQuotes(task);
			break;
		}
	}
	releaseTask(task);
	return NULL;
}

EXPORT bool QuotesManager_executeTask(Manager *manager, Task *task, Error **error)
{
	(void)manager;
	if (__atomic_exchange_n(&task->executed, true, __ATOMIC_SEQ_CST))
	{
		*error = newError(BadArgument, "The task is already executed");
		return false;
	}
	pthread_t thread;
	pthread_attr_t attributes;
	pthread_attr_init(&attributes);
	pthread_attr_setdetachstate(&attributes, PTHREAD_CREATE_DETACHED);
	__atomic_add_fetch(&task->refs, 1, __ATOMIC_SEQ_CST);
	int failed = pthread_create(&thread, &attributes, runTask, task);
	pthread_attr_destroy(&attributes);
	if (failed)
	{
		releaseTask(task);
		*error = newError(OtherError, "Cannot start the task's thread");
		return false;
	}
	return true;
}

EXPORT void QuotesManager_cancelTask(Manager *manager, Task *task)
{
	(void)manager;
	__atomic_store_n(&task->canceled, true, __ATOMIC_SEQ_CST);
}
