/*
 * Tests the quote cache over the minutes that Host.Minutes writes. Each cached minute takes 88
 * bytes, and preparing loads a range in subtasks of 15 minutes. So the two hours from Monday 10:00
 * to 11:59 take 8 subtasks and 120 × 88 bytes. The tests cover the prepared status and the amount
 * to load, moving the start back by a count of bars, and the storage limit. They also cover
 * building bars from cached minutes under the open-price and weekend modes, failing without a
 * cache, removing years, and canceling from a callback.
 */
using System;
using System.Linq;
using Xunit;

namespace Ralvotor.QuotesMgr.Tests
{
	public class QuotesTests
	{
		private static readonly DateTime Monday = ManagerTests.Monday;
		private const string EURUSD = "EUR/USD";

		/// <summary>Two hours of minutes from Monday 10:00, with the list and the catalog updated.</summary>
		private static Host twoHours()
		{
			// 120 minutes, 10:00 through 11:59 on Monday, with bid volume 1 to 120.
			var host = new Host(Host.Minutes(EURUSD, Monday, 120));
			host.updateInstruments();
			return host;
		}

		private static QuotesManager.QuotesPreparedStatus status(Host host, DateTime start, DateTime end, int quotesCount, ref int amountToLoad)
		{
			// Always asks about H1 bars. Some statuses leave amountToLoad as it was, as
			// statusTellsRangesWithoutQuotes shows.
			return host.Manager.areQuotesPrepared(EURUSD, start, end, quotesCount, "H1", ref amountToLoad);
		}

		[Fact]
		public void prepareQuotesTaskFillsTheCache()
		{
			using var host = twoHours();
			DateTime end = Monday.AddMinutes(119);
			int amountToLoad = 0;
			Assert.Equal(QuotesManager.QuotesPreparedStatus.QuotesPrepareRequired, status(host, Monday, end, 0, ref amountToLoad));
			// Eight subtasks of 15 minutes cover the 120 minutes.
			Assert.Equal(8, amountToLoad);
			// The overload without amountToLoad answers with a bool.
			Assert.False(host.Manager.areQuotesPrepared(EURUSD, Monday, end, 0, "H1"));
			var recorder = new Recorder();
			// The range is prepared as m1 but checked as H1 below, because the H1 bars are built
			// from the cached minutes.
			using (var task = host.Manager.createPrepareQuotesTask(EURUSD, Monday, end, 0, "m1", recorder))
			{
				Assert.Equal(8, task.getTotalSubtasks());
				host.run(task, recorder);
			}
			Assert.Equal(Enumerable.Repeat("update", 8).Append("completed"), recorder.Events);
			Assert.Empty(recorder.Errors);
			Assert.Equal(QuotesManager.QuotesPreparedStatus.QuotesPrepared, status(host, Monday, end, 0, ref amountToLoad));
			Assert.True(host.Manager.areQuotesPrepared(EURUSD, Monday, end, 0, "H1"));
			// All 120 minutes lie in 2024, so 2023 holds no bytes.
			Assert.Equal(120 * 88, host.Manager.getDataSize(EURUSD, "m1", 2024));
			Assert.Equal(0, host.Manager.getDataSize(EURUSD, "m1", 2023));
		}

		[Fact]
		public void statusTellsRangesWithoutQuotes()
		{
			using var host = twoHours();
			int amountToLoad = -1;
			// A range before the first minute and one after the last minute, 13:00 to 14:00, both
			// lie outside the catalog.
			Assert.Equal(QuotesManager.QuotesPreparedStatus.OutOfCatalogRange, status(host, Monday.AddDays(-9), Monday.AddDays(-8), 0, ref amountToLoad));
			Assert.Equal(QuotesManager.QuotesPreparedStatus.OutOfCatalogRange, status(host, Monday.AddHours(3), Monday.AddHours(4), 0, ref amountToLoad));
			// A minute at 15:00 stretches the catalog past 13:00 to 14:00, which now lies inside
			// it with no minutes, so the status is NoQuotes. None of these statuses touches
			// amountToLoad.
			System.IO.File.AppendAllText(System.IO.Path.Combine(host.Folder, "quotes.csv"), Host.Minutes(EURUSD, Monday.AddHours(5), 1));
			host.updateInstruments();
			Assert.Equal(QuotesManager.QuotesPreparedStatus.NoQuotes, status(host, Monday.AddHours(3), Monday.AddHours(4), 0, ref amountToLoad));
			Assert.Equal(-1, amountToLoad);
		}

		[Fact]
		public void quotesCountMovesTheStartBack()
		{
			using var host = twoHours();
			DateTime lastHour = Monday.AddHours(1), end = Monday.AddMinutes(119);
			int amountToLoad = 0;
			// 11:00 to 11:59 is 60 minutes, or 4 subtasks. Asking for 2 H1 bars moves the start
			// back to 10:00, and the amount doubles to 8.
			status(host, lastHour, end, 0, ref amountToLoad);
			Assert.Equal(4, amountToLoad);
			status(host, lastHour, end, 2, ref amountToLoad);
			Assert.Equal(8, amountToLoad);
			var recorder = new Recorder();
			// 120 m1 quotes ending at 11:59 reach back to 10:00, so the whole 120 × 88 bytes load.
			using (var task = host.Manager.createPrepareQuotesTask(EURUSD, lastHour, end, 120, "m1", recorder))
				host.run(task, recorder);
			Assert.Equal(120 * 88, host.Manager.getDataSize(EURUSD, "m1", 2024));
			Assert.Equal(new[] { Monday, lastHour }, host.receive(EURUSD, lastHour, end, "H1", 2).Bars.Select(bar => bar.Date));
		}

		[Fact]
		public void theStorageLimitStopsPreparing()
		{
			using var host = twoHours();
			// The limit leaves room for 20 minutes. The first subtask stores 15, and a second
			// would make 30. One update carries LimitReached, the task still completes, and 15 ×
			// 88 bytes stay stored.
			host.Manager.setStorageLimit(20 * 88);
			Assert.Equal(20 * 88, host.Manager.getStorageLimit());
			Recorder recorder = host.prepare(EURUSD, Monday, Monday.AddMinutes(119));
			Assert.Equal(new[] { "update", "update", "completed" }, recorder.Events);
			Assert.Equal(QuotesManagerError.ErrorCode.LimitReached, Assert.Single(recorder.Errors).Code);
			Assert.Equal(15 * 88, host.Manager.getDataSize(EURUSD, "m1", 2024));
		}

		[Fact]
		public void receiveBarQuotesTaskBuildsBarsFromTheCachedMinutes()
		{
			using var host = twoHours();
			DateTime end = Monday.AddMinutes(119);
			host.prepare(EURUSD, Monday, end);
			Recorder recorder = host.receive(EURUSD, Monday, end, "H1");
			Assert.Equal(new[] { "bar", "bar", "completed" }, recorder.Events);
			// From Host.Minutes, the first hour's bid opens at 1.1. Its high is the last minute's
			// high, its low is the first minute's, and its volume is 1 + … + 60 = 1830. The ask
			// volume is twice that.
			double open = 1.1, lastOpen = 1.1 + 59 * 0.0001;
			Assert.Equal(new Bar(Monday, open, lastOpen + 0.0003, open - 0.0001, lastOpen + 0.00005, 1830,
				open + 0.0002, lastOpen + 0.0005, open + 0.0001, lastOpen + 0.00005 + 0.0002, 3660), recorder.Bars[0]);
			// By default the second bar opens at the first bar's close, and its volume is 61 + … +
			// 120 = 5430. The completed callback reports the last minute, 11:59, with volume 120.
			Assert.Equal((Monday.AddHours(1), recorder.Bars[0].BidClose, recorder.Bars[0].AskClose, 5430.0),
				(recorder.Bars[1].Date, recorder.Bars[1].BidOpen, recorder.Bars[1].AskOpen, recorder.Bars[1].BidVolume));
			Assert.Equal((end, 120.0), (recorder.LastMinute, recorder.LastMinuteVolume));

			// With OpenPriceFirstTick the second bar opens at the open of its own first minute.
			host.Manager.openPriceCandlesMode = OpenPriceCandlesMode.OpenPriceFirstTick;
			Assert.Equal(OpenPriceCandlesMode.OpenPriceFirstTick, host.Manager.openPriceCandlesMode);
			Assert.Equal(1.1 + 60 * 0.0001, host.receive(EURUSD, Monday, end, "H1").Bars[1].BidOpen);
		}

		[Fact]
		public void weekendModesChangeTheBars()
		{
			// Friday 16:58 and 16:59 fall in Thursday's trading day from 17:00. Saturday 10:00
			// falls in the day from Friday 17:00, and Sunday 17:00 opens a new day. Each pair of
			// minutes has bid volume 1 + 2 = 3.
			DateTime friday = new DateTime(2024, 1, 12, 16, 58, 0), saturday = new DateTime(2024, 1, 13, 10, 0, 0);
			DateTime sunday = new DateTime(2024, 1, 14, 17, 0, 0);
			using var host = new Host(Host.Minutes(EURUSD, friday, 2) + Host.Minutes(EURUSD, saturday, 2) + Host.Minutes(EURUSD, sunday, 2));
			host.updateInstruments();
			host.prepare(EURUSD, friday, sunday.AddMinutes(1));
			Func<string> bars = () => string.Join(" ", host.receive(EURUSD, friday, sunday.AddMinutes(1), "D1").Bars
				.Select(bar => $"{bar.Date:ddd HH}:{bar.BidVolume}"));

			// Hide is the default and drops the Friday 17:00 bar. Show keeps that bar, and
			// MergeToNextWeek adds its volume to Sunday's bar, giving 6.
			Assert.Equal(WeekendCandleMode.WeekendCandleHide, host.Manager.mode);
			Assert.Equal("Thu 17:3 Sun 17:3", bars());
			host.Manager.mode = WeekendCandleMode.WeekendCandleShow;
			Assert.Equal("Thu 17:3 Fri 17:3 Sun 17:3", bars());
			host.Manager.mode = WeekendCandleMode.WeekendCandleMergeToNextWeek;
			Assert.Equal("Thu 17:3 Sun 17:6", bars());
		}

		[Fact]
		public void receiveWithNothingCachedFails()
		{
			using var host = twoHours();
			// Nothing was prepared, so the bar task fails with QuotesNotFound.
			Recorder recorder = host.receive(EURUSD, Monday, Monday.AddHours(2), "H1");
			Assert.Equal(new[] { "failed" }, recorder.Events);
			Assert.Equal(QuotesManagerError.ErrorCode.QuotesNotFound, recorder.Errors[0].Code);
		}

		[Fact]
		public void removeQuotesTaskRemovesTheNamedYearsOrAll()
		{
			DateTime december = new DateTime(2023, 12, 29, 10, 0, 0);
			// Three minutes fall at the end of 2023 and three in 2024, which is 3 × 88 bytes in
			// each year.
			using var host = new Host(Host.Minutes(EURUSD, december, 3) + Host.Minutes(EURUSD, Monday, 3));
			host.updateInstruments();
			host.prepare(EURUSD, december, Monday.AddHours(1));
			var recorder = new Recorder();
			using (var task = host.Manager.createRemoveQuotesTask(EURUSD, "m1", recorder))
			{
				// The subtask total equals the cached minutes of the years named: 3 for 2023 alone
				// and 6 for both. Adding no year removes every year, with one update per year.
				task.addYear(2023);
				Assert.Equal(3, task.getTotalSubtasks());
				host.run(task, recorder);
			}
			Assert.Equal(new[] { "update", "completed" }, recorder.Events);
			Assert.Equal((0L, 3L * 88), (host.Manager.getDataSize(EURUSD, "m1", 2023), host.Manager.getDataSize(EURUSD, "m1", 2024)));

			host.prepare(EURUSD, december, Monday.AddHours(1));
			recorder = new Recorder();
			using (var task = host.Manager.createRemoveQuotesTask(EURUSD, "m1", recorder))
			{
				Assert.Equal(6, task.getTotalSubtasks());
				host.run(task, recorder);
			}
			Assert.Equal(new[] { "update", "update", "completed" }, recorder.Events);
			Assert.Equal((0L, 0L), (host.Manager.getDataSize(EURUSD, "m1", 2023), host.Manager.getDataSize(EURUSD, "m1", 2024)));
		}

		[Fact]
		public void aTaskCanceledFromItsOwnCallbackDeliversNothingMore()
		{
			using var host = twoHours();
			DateTime end = Monday.AddMinutes(119);
			// OnStep cancels from inside the first update. No further update follows, and the one
			// 15-minute subtask already stored stays, at 15 × 88 bytes.
			var recorder = new Recorder { OnStep = task => host.Manager.cancelTask(task) };
			using (var task = host.Manager.createPrepareQuotesTask(EURUSD, Monday, end, 0, "m1", recorder))
				host.run(task, recorder);
			Assert.Equal(new[] { "update", "canceled" }, recorder.Events);
			Assert.Equal(15 * 88, host.Manager.getDataSize(EURUSD, "m1", 2024));

			host.prepare(EURUSD, Monday, end);
			recorder = new Recorder { OnStep = task => host.Manager.cancelTask(task) };
			// Bars behave the same way: the first bar arrives, and then only the canceled
			// callback.
			using (var task = host.Manager.createReceiveBarQuotesTask(EURUSD, Monday, end, 0, "H1", recorder))
				host.run(task, recorder);
			Assert.Equal(new[] { "bar", "canceled" }, recorder.Events);
		}
	}
}
