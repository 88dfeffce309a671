/*
 * Checks the period arithmetic of CandlePeriod: which unit and length pairs are valid, how period
 * names parse, and where candles, trading days, months, years and weekends fall. With an offset of
 * -7, a trading day begins at 17:00 of the calendar day before.
 */
using System;
using Xunit;

namespace Ralvotor.QuotesMgr.Tests
{
	public class CandleTests
	{
		/// <summary>
		/// No call here should produce this date, so an output a call leaves untouched shows up as
		/// this value.
		/// </summary>
		private static readonly DateTime Unset = new DateTime(2000, 1, 1);

		[Fact]
		public void validateTakesLengthsThatDivideTheHourOrTheDay()
		{
			// Minute lengths must divide the hour, so 15 passes and 7 fails, and 60 fails as a
			// minute length. Hour lengths must divide the day, so 4 passes and 5 fails.
			Assert.True(CandlePeriod.validate(CandlePeriod.Unit.Minute, 15));
			Assert.False(CandlePeriod.validate(CandlePeriod.Unit.Minute, 7));
			Assert.False(CandlePeriod.validate(CandlePeriod.Unit.Minute, 60));
			Assert.True(CandlePeriod.validate(CandlePeriod.Unit.Hour, 4));
			Assert.False(CandlePeriod.validate(CandlePeriod.Unit.Hour, 5));
			Assert.True(CandlePeriod.validate(CandlePeriod.Unit.Week, 1));
			Assert.False(CandlePeriod.validate(CandlePeriod.Unit.Day, 2));
		}

		[Fact]
		public void parsePeriodTellsMinutesFromMonths()
		{
			CandlePeriod.Unit unit = CandlePeriod.Unit.Tick;
			int length = 0;
			// The case of the letter picks the unit: m is Minute and M is Month.
			Assert.True(CandlePeriod.parsePeriod("m5", ref unit, ref length));
			Assert.Equal((CandlePeriod.Unit.Minute, 5), (unit, length));
			Assert.True(CandlePeriod.parsePeriod("M1", ref unit, ref length));
			Assert.Equal((CandlePeriod.Unit.Month, 1), (unit, length));
			// These reject an unknown letter, a length that validate refuses, a missing length and
			// trailing text. Each failure leaves unit and length as they were.
			foreach (string name in new[] { "x1", "m7", "H", "D1x" })
				Assert.False(CandlePeriod.parsePeriod(name, ref unit, ref length));
			Assert.Equal((CandlePeriod.Unit.Month, 1), (unit, length));
		}

		[Fact]
		public void getCandleCountsFromTheTradingDayStart()
		{
			DateTime start = Unset, end = Unset;
			// With the day starting at 17:00, four-hour candles start at 17, 21, 1, 5 and so on,
			// so 02:30 falls in 01:00 to 05:00.
			Assert.True(CandlePeriod.getCandle(new DateTime(2024, 1, 9, 2, 30, 0), ref start, ref end, CandlePeriod.Unit.Hour, 4, -7, 0));
			Assert.Equal((new DateTime(2024, 1, 9, 1, 0, 0), new DateTime(2024, 1, 9, 5, 0, 0)), (start, end));
			Assert.True(CandlePeriod.getCandle(new DateTime(2024, 1, 9, 10, 0, 0), ref start, ref end, CandlePeriod.Unit.Day, 1, -7, 0));
			Assert.Equal((new DateTime(2024, 1, 8, 17, 0, 0), new DateTime(2024, 1, 9, 17, 0, 0)), (start, end));
			// 18:00 on 31 January is past that day's 17:00 start, so it belongs to the trading
			// February, which ends on 29 February at 17:00 in 2024.
			Assert.True(CandlePeriod.getCandle(new DateTime(2024, 1, 31, 18, 0, 0), ref start, ref end, CandlePeriod.Unit.Month, 1, -7, 0));
			Assert.Equal((new DateTime(2024, 1, 31, 17, 0, 0), new DateTime(2024, 2, 29, 17, 0, 0)), (start, end));
			// Five hours does not divide the day, so getCandle returns false and start keeps the
			// value from the month call.
			Assert.False(CandlePeriod.getCandle(new DateTime(2024, 1, 9), ref start, ref end, CandlePeriod.Unit.Hour, 5, -7, 0));
			Assert.Equal(new DateTime(2024, 1, 31, 17, 0, 0), start);
		}

		[Fact]
		public void weekOffsetMovesTheWeek()
		{
			DateTime start = Unset, end = Unset;
			DateTime wednesday = new DateTime(2024, 1, 10, 12, 0, 0);
			// Wednesday 10 January lies in the week that starts on Sunday 7 January at 17:00. A
			// last argument of 1 moves the whole week a day later.
			Assert.True(CandlePeriod.getCandle(wednesday, ref start, ref end, CandlePeriod.Unit.Week, 1, -7, 0));
			Assert.Equal((new DateTime(2024, 1, 7, 17, 0, 0), new DateTime(2024, 1, 14, 17, 0, 0)), (start, end));
			Assert.True(CandlePeriod.getCandle(wednesday, ref start, ref end, CandlePeriod.Unit.Week, 1, -7, 1));
			Assert.Equal((new DateTime(2024, 1, 8, 17, 0, 0), new DateTime(2024, 1, 15, 17, 0, 0)), (start, end));
		}

		[Fact]
		public void getTradingDayStartFindsTheDayThatHoldsTheTime()
		{
			Assert.Equal(new DateTime(2024, 1, 8, 17, 0, 0), CandlePeriod.getTradingDayStart(new DateTime(2024, 1, 9, 10, 0, 0), -7));
			// A time exactly at 17:00 opens the new trading day rather than closing the old one.
			Assert.Equal(new DateTime(2024, 1, 9, 17, 0, 0), CandlePeriod.getTradingDayStart(new DateTime(2024, 1, 9, 17, 0, 0), -7));
		}

		[Fact]
		public void tradingMonthsAndYearsFollowTheOffset()
		{
			DateTime start = Unset, end = Unset;
			CandlePeriod.getTradingMonth(new DateTime(2024, 1, 31, 12, 0, 0), ref start, ref end, -7);
			Assert.Equal((new DateTime(2023, 12, 31, 17, 0, 0), new DateTime(2024, 1, 31, 17, 0, 0)), (start, end));
			// 18:00 on 31 December 2023 already belongs to the trading year 2024.
			CandlePeriod.getTradingYear(new DateTime(2023, 12, 31, 18, 0, 0), ref start, ref end, -7);
			Assert.Equal((new DateTime(2023, 12, 31, 17, 0, 0), new DateTime(2024, 12, 31, 17, 0, 0)), (start, end));
		}

		[Fact]
		public void isNonTradingFindsTheWeekend()
		{
			DateTime lastEnd = Unset;
			Assert.False(CandlePeriod.isNonTrading(new DateTime(2024, 1, 10, 12, 0, 0), -7, ref lastEnd));
			Assert.Equal(Unset, lastEnd);
			// Friday after 17:00 is the weekend, and lastEnd receives the Sunday 17:00 at which
			// trading resumes. A trading time leaves lastEnd unchanged.
			Assert.True(CandlePeriod.isNonTrading(new DateTime(2024, 1, 12, 18, 0, 0), -7, ref lastEnd));
			Assert.Equal(new DateTime(2024, 1, 14, 17, 0, 0), lastEnd);
			Assert.True(CandlePeriod.isNonTrading(new DateTime(2024, 1, 14, 12, 0, 0), -7, ref lastEnd));
			Assert.Equal(new DateTime(2024, 1, 14, 17, 0, 0), lastEnd);
		}
	}
}
