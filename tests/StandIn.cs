/*
 * Builds the scaffolding the test classes share. Host writes instruments.csv and quotes.csv into a
 * temporary folder, wraps a native manager over it, and runs a task by executing it and waiting
 * for its end. Recorder serves as the callback for every task type: it logs events, errors and
 * bars under a lock, and sets its Ended event on the callback that ends a task. The tests compute
 * their expected bars from the prices and volumes in the lines that Host.Minutes writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Ralvotor.QuotesMgr.Tests
{
	/// <summary>
	/// The host's part for the tests: a server folder in a temporary folder and a native manager
	/// over it, made by the stand-in's create function and wrapped by QuotesManagerFactory.create.
	/// </summary>
	internal sealed class Host : IDisposable
	{
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr QuotesManagerStandIn_create([MarshalAs(UnmanagedType.LPStr)] string serverFolder);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void QuotesManager_release(IntPtr nativeManager);

		/// <summary>
		/// Each line holds an instrument's name, contract currency, precision, point size,
		/// instrument type, base unit size and contract multiplier.
		/// </summary>
		public const string Instruments = "EUR/USD;USD;5;0.0001;1;1000;1\nUS30;USD;1;1;2;1;10\n";

		/// <summary>
		/// A new GUID for each Host keeps tests out of each other's folders.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "quotesmgr-" + Guid.NewGuid().ToString("N"));
		public readonly QuotesManager Manager;

		public Host(string quotes)
		{
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, "instruments.csv"), Instruments);
			File.WriteAllText(Path.Combine(Folder, "quotes.csv"), quotes);
			IntPtr nativeManager = QuotesManagerStandIn_create(Folder);
			Manager = QuotesManagerFactory.create(nativeManager);
			// The handle from the create function is released right after wrapping, and Manager is
			// used from then on.
			QuotesManager_release(nativeManager);
		}

		/// <summary>
		/// Lines of quotes.csv: a minute each from the start, prices rising by 0.0001 a minute
		/// from 1.1, bid volume 1, 2, 3..., the ask 0.0002 above the bid and ask volume twice the bid's.
		/// </summary>
		public static string Minutes(string instrument, DateTime start, int count)
		{
			var quotes = new StringBuilder();
			for (int i = 0; i < count; ++i)
			{
				// The invariant culture keeps a dot as the decimal separator. The fields are the
				// instrument and the minute, then the bid open, high, low, close and volume, then
				// the same five for the ask.
				double open = 1.1 + i * 0.0001, close = open + 0.00005;
				quotes.Append(string.Format(CultureInfo.InvariantCulture,
					"{0};{1:yyyy-MM-dd HH:mm};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11}\n",
					instrument, start.AddMinutes(i), open, open + 0.0003, open - 0.0001, close, i + 1,
					open + 0.0002, open + 0.0005, open + 0.0001, close + 0.0002, 2 * (i + 1)));
			}
			return quotes.ToString();
		}

		public void Dispose()
		{
			Manager.Dispose();
			Directory.Delete(Folder, true);
		}

		/// <summary>Executes the task and waits for the callback that ends it.</summary>
		public Recorder run(Task task, Recorder recorder)
		{
			Manager.executeTask(task);
			// A task that reports no end within 10 seconds fails the test instead of hanging it.
			Assert.True(recorder.Ended.Wait(TimeSpan.FromSeconds(10)), "the task did not end");
			return recorder;
		}

		public Recorder updateInstruments()
		{
			var recorder = new Recorder();
			// The task is disposed once run returns, so only the recorder outlives it.
			using (var task = Manager.createUpdateInstrumentsTask(recorder))
				return run(task, recorder);
		}

		public Recorder prepare(string instrument, DateTime start, DateTime end)
		{
			var recorder = new Recorder();
			using (var task = Manager.createPrepareQuotesTask(instrument, start, end, 0, "m1", recorder))
				return run(task, recorder);
		}

		public Recorder receive(string instrument, DateTime start, DateTime end, string timeframe, int quotesCount = 0)
		{
			var recorder = new Recorder();
			using (var task = Manager.createReceiveBarQuotesTask(instrument, start, end, quotesCount, timeframe, recorder))
				return run(task, recorder);
		}
	}

	/// <summary>A bar as nextBarQuote delivers it.</summary>
	internal record Bar(DateTime Date, double BidOpen, double BidHigh, double BidLow, double BidClose, double BidVolume,
		double AskOpen, double AskHigh, double AskLow, double AskClose, double AskVolume);

	/// <summary>
	/// Records what the callbacks of any task deliver, and signals the callback that ends the task.
	/// </summary>
	internal sealed class Recorder : IUpdateInstrumentsCallback, IUpdateQuotesCatalogCallback, IPrepareQuotesCallback,
		IReceiveBarQuotesCallback, IRemoveQuotesCallback
	{
		/// <summary>
		/// A manual reset event stays set, so a Wait that comes after the end still returns at
		/// once.
		/// </summary>
		public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
		/// <summary>
		/// Events and Errors change together under the lock on Events, because callbacks arrive on
		/// the task's thread.
		/// </summary>
		public readonly List<string> Events = new List<string>();
		public readonly List<QuotesManagerError> Errors = new List<QuotesManagerError>();
		public readonly List<Bar> Bars = new List<Bar>();
		/// <summary>
		/// The bar task's completed callback fills these before Ended is set, so they are in place
		/// when run's wait returns.
		/// </summary>
		public DateTime LastMinute;
		public double LastMinuteVolume;
		/// <summary>Runs on each update and each bar, on the task's thread.</summary>
		public Action<Task> OnStep;

		/// <summary>
		/// Records the event, then either signals the end or runs OnStep. OnStep never runs for an
		/// ending callback, so a cancel from it only comes while the task is still going.
		/// </summary>
		private void add(string name, Task task, QuotesManagerError error = null, bool ends = false)
		{
			lock (Events)
			{
				Events.Add(name);
				if (error != null)
					Errors.Add(error);
			}
			if (ends)
				Ended.Set();
			else
				OnStep?.Invoke(task);
		}

		public void onTaskFailed(UpdateInstrumentsTask task, QuotesManagerError error) => add("failed", task, error, true);
		public void onTaskCompleted(UpdateInstrumentsTask task) => add("completed", task, null, true);
		public void onTaskCanceled(UpdateInstrumentsTask task) => add("canceled", task, null, true);
		public void onTaskFailed(UpdateQuotesCatalogTask task, QuotesManagerError error) => add("failed", task, error, true);
		public void onTaskCompleted(UpdateQuotesCatalogTask task) => add("completed", task, null, true);
		public void onTaskCanceled(UpdateQuotesCatalogTask task) => add("canceled", task, null, true);
		public void update(PrepareQuotesTask task, QuotesManagerError error) => add("update", task, error);
		public void onTaskCompleted(PrepareQuotesTask task) => add("completed", task, null, true);
		public void onTaskCanceled(PrepareQuotesTask task) => add("canceled", task, null, true);
		public void update(RemoveQuotesTask task, QuotesManagerError error) => add("update", task, error);
		public void onTaskCompleted(RemoveQuotesTask task) => add("completed", task, null, true);
		public void onTaskCanceled(RemoveQuotesTask task) => add("canceled", task, null, true);
		public void onTaskFailed(ReceiveBarQuotesTask task, QuotesManagerError error) => add("failed", task, error, true);
		public void onTaskCanceled(ReceiveBarQuotesTask task) => add("canceled", task, null, true);

		public void nextBarQuote(ReceiveBarQuotesTask task, DateTime date, double bidOpen, double bidHigh, double bidLow,
			double bidClose, double bidVolume, double askOpen, double askHigh, double askLow, double askClose, double askVolume)
		{
			// The bar is stored before its event is added, so Bars never trails the bar events an
			// OnStep sees.
			lock (Events)
				Bars.Add(new Bar(date, bidOpen, bidHigh, bidLow, bidClose, bidVolume, askOpen, askHigh, askLow, askClose, askVolume));
			add("bar", task);
		}

		public void onTaskCompleted(ReceiveBarQuotesTask task, DateTime lastMinute, double lastMinuteVolume)
		{
			LastMinute = lastMinute;
			LastMinuteVolume = lastMinuteVolume;
			add("completed", task, null, true);
		}
	}
}
