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
