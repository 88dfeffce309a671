/*
 * Stand-in for the native quotes manager quotesmgr2_shim: candle periods (CandlePeriod_*) on
 * OLE automation dates, the weekday and the calendar date worked out from the day number.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

/* Days between the OLE epoch, 1899-12-30, and 1970-01-01. */
#define OLE_TO_UNIX_DAYS 25569LL

long long toMs(double oleDate)
{
	return llround(oleDate * DAY_MS);
}

double fromMs(long long ms)
{
	return (double)ms / DAY_MS;
}

static long long floorDiv(long long value, long long divisor)
{
	long long quotient = value / divisor;
	return quotient * divisor > value ? quotient - 1 : quotient;
}

/* The day number since the OLE epoch of a date of the proleptic Gregorian calendar. */
long long dayNumber(int year, int month, int day)
{
	long long y = month <= 2 ? year - 1 : year;
	long long era = floorDiv(y, 400);
	long long yearOfEra = y - era * 400;
	long long dayOfYear = (153 * (month > 2 ? month - 3 : month + 9) + 2) / 5 + day - 1;
	long long dayOfEra = yearOfEra * 365 + yearOfEra / 4 - yearOfEra / 100 + dayOfYear;
	return era * 146097 + dayOfEra - 719468 + OLE_TO_UNIX_DAYS;
}

/* The calendar date of a day number since the OLE epoch. */
static void calendarDate(long long days, int *year, int *month, int *day)
{
	long long z = days - OLE_TO_UNIX_DAYS + 719468;
	long long era = floorDiv(z, 146097);
	long long dayOfEra = z - era * 146097;
	long long yearOfEra = (dayOfEra - dayOfEra / 1460 + dayOfEra / 36524 - dayOfEra / 146096) / 365;
	long long dayOfYear = dayOfEra - (365 * yearOfEra + yearOfEra / 4 - yearOfEra / 100);
	long long monthIndex = (5 * dayOfYear + 2) / 153;
	*day = (int)(dayOfYear - (153 * monthIndex + 2) / 5 + 1);
	*month = (int)(monthIndex < 10 ? monthIndex + 3 : monthIndex - 9);
	*year = (int)(yearOfEra + era * 400 + (*month <= 2));
}

int yearOf(long long time)
{
	int year, month, day;
	calendarDate(floorDiv(time, DAY_MS), &year, &month, &day);
	return year;
}

EXPORT bool CandlePeriod_validate(int unit, int length)
{
	switch (unit)
	{
	case Minute:
		return length >= 1 && length <= 30 && 60 % length == 0;
	case Hour:
		return length >= 1 && length <= 12 && 24 % length == 0;
	case Tick:
	case Day:
	case Week:
	case Month:
		return length == 1;
	default:
		return false;
	}
}

bool parsePeriod(const char *name, int *unit, int *length)
{
	static const char LETTERS[] = "tmHDWM";
	int parsedLength, end = 0;
	if (!name || !name[0])
		return false;
	const char *letter = strchr(LETTERS, name[0]);
	if (!letter || sscanf(name + 1, "%9d%n", &parsedLength, &end) != 1 || name[1 + end] != '\0'
			|| name[1] < '0' || name[1] > '9' || !CandlePeriod_validate((int)(letter - LETTERS), parsedLength))
		return false;
	*unit = (int)(letter - LETTERS);
	*length = parsedLength;
	return true;
}

EXPORT bool CandlePeriod_parsePeriod(const char *name, int *unit, int *length)
{
	return parsePeriod(name, unit, length);
}

/* The trading day (its date's day number) that holds the time. */
static long long tradingDay(long long time, int hourOffset)
{
	return floorDiv(time - hourOffset * HOUR_MS, DAY_MS);
}

/* 0 for Sunday to 6 for Saturday; day 0, 1899-12-30, was a Saturday. */
static int weekday(long long day)
{
	return (int)(((day + 6) % 7 + 7) % 7);
}

static long long tradingDayStart(long long time, int hourOffset)
{
	return tradingDay(time, hourOffset) * DAY_MS + hourOffset * HOUR_MS;
}

/* The month (months 1) or the year (months 12), in trading days, that holds the time. */
static void tradingMonths(long long time, int hourOffset, int months, long long *start, long long *end)
{
	int year, month, day;
	calendarDate(tradingDay(time, hourOffset), &year, &month, &day);
	if (months == 12)
		month = 1;
	*start = dayNumber(year, month, 1) * DAY_MS + hourOffset * HOUR_MS;
	*end = dayNumber(year + (month + months - 1) / 12, (month + months - 1) % 12 + 1, 1) * DAY_MS
		+ hourOffset * HOUR_MS;
}

bool candle(long long time, int unit, int length, int hourOffset, int weekOffset,
	long long *start, long long *end)
{
	if (!CandlePeriod_validate(unit, length))
		return false;
	long long dayStart = tradingDayStart(time, hourOffset);
	long long size = length * (unit == Minute ? MINUTE_MS : HOUR_MS);
	long long day;
	switch (unit)
	{
	case Tick:
		*start = *end = time;
		break;
	case Minute:
	case Hour:
		*start = dayStart + floorDiv(time - dayStart, size) * size;
		*end = *start + size;
		break;
	case Day:
		*start = dayStart;
		*end = dayStart + DAY_MS;
		break;
	case Week:
		day = tradingDay(time - weekOffset * DAY_MS, hourOffset);
		*start = (day - (weekday(day) + 6) % 7 + weekOffset) * DAY_MS + hourOffset * HOUR_MS;
		*end = *start + 7 * DAY_MS;
		break;
	default:
		tradingMonths(time, hourOffset, 1, start, end);
		break;
	}
	return true;
}

/* True when the trading day that holds the time is a Saturday or a Sunday; lastEnd is then the
   start of the next Monday's trading day. */
bool nonTrading(long long time, int hourOffset, long long *lastEnd)
{
	long long day = tradingDay(time, hourOffset);
	int dayOfWeek = weekday(day);
	if (dayOfWeek != 0 && dayOfWeek != 6)
		return false;
	*lastEnd = (day + (dayOfWeek == 6 ? 2 : 1)) * DAY_MS + hourOffset * HOUR_MS;
	return true;
}

EXPORT bool CandlePeriod_getCandle(double time, double *start, double *end, int unit, int length,
	int hourOffset, int weekOffset)
{
	long long candleStart, candleEnd;
	if (!candle(toMs(time), unit, length, hourOffset, weekOffset, &candleStart, &candleEnd))
		return false;
	*start = fromMs(candleStart);
	*end = fromMs(candleEnd);
	return true;
}

EXPORT double CandlePeriod_getTradingDayStart(double time, int hourOffset)
{
	return fromMs(tradingDayStart(toMs(time), hourOffset));
}

static void exportMonths(double time, int hourOffset, int months, double *start, double *end)
{
	long long monthsStart, monthsEnd;
	tradingMonths(toMs(time), hourOffset, months, &monthsStart, &monthsEnd);
	*start = fromMs(monthsStart);
	*end = fromMs(monthsEnd);
}

EXPORT void CandlePeriod_getTradingMonth(double time, double *start, double *end, int hourOffset)
{
	exportMonths(time, hourOffset, 1, start, end);
}

EXPORT void CandlePeriod_getTradingYear(double time, double *start, double *end, int hourOffset)
{
	exportMonths(time, hourOffset, 12, start, end);
}

EXPORT bool CandlePeriod_isNonTrading(double date, int hourOffset, double *lastEnd)
{
	long long end;
	if (!nonTrading(toMs(date), hourOffset, &end))
		return false;
	*lastEnd = fromMs(end);
	return true;
}
