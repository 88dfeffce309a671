/*
 * Tests QuotesManager over a native manager that Host builds. The tests cover wrapping and
 * disposing, passing proxy settings, updating the instrument list and a quotes catalog, and how
 * native errors turn into QuotesManagerError. They also cover the life of a task: canceled before
 * it starts, run only once, and keeping its creation arguments until disposed. Each test builds
 * its own Host with a fresh server folder whose quotes come from Host.Minutes. Tasks run through
 * Host.run, which waits for the callback that ends them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Ralvotor.QuotesMgr.Tests
{
	public class ManagerTests
	{
		/// <summary>
		/// Monday 8 January 2024 at 10:00. The other test classes also use it as the first minute
		/// of their quotes.
		/// </summary>
		internal static readonly DateTime Monday = new DateTime(2024, 1, 8, 10, 0, 0);

		[Fact]
		public void createWrapsALiveHandleAndDisposeEndsTheManager()
		{
			// A zero handle gives no manager at all, not a wrapper around nothing.
			Assert.Null(QuotesManagerFactory.create(IntPtr.Zero));
			using var host = new Host("");
			Assert.NotNull(host.Manager);
			Assert.False(host.Manager.areInstrumentsUpdated());
			// After Dispose, calls throw InvalidOperationException. Host.Dispose disposes the
			// manager again when the test ends, so a second Dispose must not throw.
			host.Manager.Dispose();
			Assert.Throws<InvalidOperationException>(() => host.Manager.areInstrumentsUpdated());
			Assert.Throws<InvalidOperationException>(() => host.Manager.createUpdateInstrumentsTask(new Recorder()));
		}

		[Fact]
		public void setProxyHandsTheSettingsToTheNativeSide()
		{
			QuotesManagerFactory.setProxy("proxy.test", 3128, "user", "secret");
			// Loading the library the way the assembly resolves it returns the module already in
			// use, so its exported proxy block shows what setProxy wrote.
			IntPtr library = NativeLibrary.Load("quotesmgr2_shim", typeof(QuotesManagerFactory).Assembly, null);
			IntPtr proxy = NativeLibrary.GetExport(library, "standInProxy");
			Assert.Equal("proxy.test", Marshal.PtrToStringAnsi(proxy));
			// The block holds the host name at offset 0, the port as a 32-bit int at 256, the user
			// at 260 and the password at 388. That gives the name field 256 bytes and the user
			// field 128.
			Assert.Equal(3128, Marshal.ReadInt32(proxy, 256));
			Assert.Equal("user", Marshal.PtrToStringAnsi(proxy + 260));
			Assert.Equal("secret", Marshal.PtrToStringAnsi(proxy + 388));
		}

		[Fact]
		public void updateInstrumentsTaskCompletesAndMarksTheListUpdated()
		{
			using var host = new Host(Host.Minutes("EUR/USD", Monday, 3));
			Assert.Equal(new[] { "completed" }, host.updateInstruments().Events);
			Assert.True(host.Manager.areInstrumentsUpdated());
		}

		[Fact]
		public void anUnreadableServerFailsTheUpdateWithAConnectionError()
		{
			using var host = new Host("");
			// Without quotes.csv the update fails with a connection error whose message names the
			// file, and the list stays not updated.
			File.Delete(Path.Combine(host.Folder, "quotes.csv"));
			Recorder recorder = host.updateInstruments();
			Assert.Equal(new[] { "failed" }, recorder.Events);
			Assert.Equal(QuotesManagerError.ErrorCode.QuotesServerConnectionError, recorder.Errors[0].Code);
			Assert.Contains("quotes.csv", recorder.Errors[0].Message);
			Assert.False(host.Manager.areInstrumentsUpdated());
		}

		[Fact]
		public void instrumentsCarryWhatTheServerFolderHolds()
		{
			// EUR/USD gets three minutes from Monday 10:00 and US30 two from Tuesday 10:00, so
			// their latest m1 quotes are 10:02 and Tuesday 10:01.
			using var host = new Host(Host.Minutes("EUR/USD", Monday, 3) + Host.Minutes("US30", Monday.AddDays(1), 2));
			host.updateInstruments();
			Instruments instruments = host.Manager.getInstruments();
			Assert.Equal(2, instruments.size());
			Instrument eurusd = instruments.find("EUR/USD");
			// find returns the same object as get, not a copy.
			Assert.Same(eurusd, instruments.get(0));
			// The values follow the columns of Host.Instruments, where type 1 is
			// InstrumentTypeForex and type 2 is InstrumentTypeIndices.
			Assert.Equal(("EUR/USD", "USD", 5, 0.0001, (int)InstrumentType.InstrumentTypeForex, 1000, 1),
				(eurusd.getName(), eurusd.getContractCurrency(), eurusd.getPrecision(), eurusd.getPointSize(),
				eurusd.getInstrumentType(), eurusd.getBaseUnitSize(), eurusd.getContractMultiplier()));
			Assert.Equal(Monday, eurusd.getOldestQuoteDate("m1"));
			Assert.Equal(Monday.AddMinutes(2), eurusd.getLatestQuoteDate("m1"));
			// A timeframe the server holds no quotes for reports ZERODATE.
			Assert.Equal(Constants.ZERODATE, eurusd.getLatestQuoteDate("H1"));
			Assert.Equal("m1", eurusd.getBaseTimeframes().get(0));
			Instrument us30 = instruments.get(1);
			Assert.Equal(("US30", (int)InstrumentType.InstrumentTypeIndices, 10, Monday.AddDays(1).AddMinutes(1)),
				(us30.getName(), us30.getInstrumentType(), us30.getContractMultiplier(), us30.getLatestQuoteDate("m1")));
			Assert.Null(instruments.find("GBP/USD"));
			BaseTimeframes baseTimeframes = host.Manager.getBaseTimeframes();
			Assert.Equal(1, baseTimeframes.size());
			Assert.Equal("m1", baseTimeframes.get(0));
		}

		[Fact]
		public void updateQuotesCatalogTaskFollowsTheServersMinutes()
		{
			using var host = new Host(Host.Minutes("EUR/USD", Monday, 3));
			host.updateInstruments();
			// Updating the instruments does not mark a catalog as updated; only the catalog's own
			// task does.
			Assert.False(host.Manager.isQuotesCatalogUpdated("EUR/USD", "m1"));
			// The extra minute at 11:00 exists only on the server, and the catalog task picks it
			// up as the new latest date.
			File.AppendAllText(Path.Combine(host.Folder, "quotes.csv"), Host.Minutes("EUR/USD", Monday.AddHours(1), 1));
			var recorder = new Recorder();
			using (var task = host.Manager.createUpdateQuotesCatalogTask("EUR/USD", "m1", recorder))
				host.run(task, recorder);
			Assert.Equal(new[] { "completed" }, recorder.Events);
			Assert.True(host.Manager.isQuotesCatalogUpdated("EUR/USD", "m1"));
			Assert.Equal(Monday, host.Manager.getOldestQuoteDate("EUR/USD", "m1"));
			Assert.Equal(Monday.AddHours(1), host.Manager.getLatestQuoteDate("EUR/USD", "m1"));
			// An instrument without quotes reports ZERODATE.
			Assert.Equal(Constants.ZERODATE, host.Manager.getLatestQuoteDate("US30", "m1"));
		}

		[Fact]
		public void nativeErrorsArriveAsQuotesManagerErrors()
		{
			using var host = new Host(Host.Minutes("EUR/USD", Monday, 3));
			// Before the list is updated, getInstruments throws OtherError with sub-code 0.
			var error = Assert.Throws<QuotesManagerError>(() => host.Manager.getInstruments());
			Assert.Equal((QuotesManagerError.ErrorCode.OtherError, 0), (error.Code, error.SubCode));
			Assert.Equal("The instruments are not updated yet", error.Message);
			host.updateInstruments();
			error = Assert.Throws<QuotesManagerError>(() => host.Manager.createUpdateQuotesCatalogTask("GBP/USD", "m1", new Recorder()));
			Assert.Equal((QuotesManagerError.ErrorCode.BadArgument, "Unknown instrument: GBP/USD"), (error.Code, error.Message));
			// m7 is not a valid timeframe, and a negative storage limit is also a bad argument.
			error = Assert.Throws<QuotesManagerError>(() => host.Manager.getOldestQuoteDate("EUR/USD", "m7"));
			Assert.Equal(QuotesManagerError.ErrorCode.BadArgument, error.Code);
			error = Assert.Throws<QuotesManagerError>(() => host.Manager.setStorageLimit(-1));
			Assert.Equal(QuotesManagerError.ErrorCode.BadArgument, error.Code);
		}

		[Fact]
		public void aCanceledTaskEndsWithOnTaskCanceledOnly()
		{
			using var host = new Host(Host.Minutes("EUR/USD", Monday, 3));
			var recorder = new Recorder();
			using var task = host.Manager.createUpdateInstrumentsTask(recorder);
			// A task canceled before executeTask, once executed, delivers only the canceled
			// callback, and the list stays not updated.
			host.Manager.cancelTask(task);
			host.run(task, recorder);
			Assert.Equal(new[] { "canceled" }, recorder.Events);
			Assert.False(host.Manager.areInstrumentsUpdated());
		}

		[Fact]
		public void aTaskRunsOnce()
		{
			using var host = new Host(Host.Minutes("EUR/USD", Monday, 3));
			var recorder = new Recorder();
			using var task = host.Manager.createUpdateInstrumentsTask(recorder);
			host.run(task, recorder);
			// A second executeTask of a finished task throws BadArgument and delivers no further
			// callbacks.
			var error = Assert.Throws<QuotesManagerError>(() => host.Manager.executeTask(task));
			Assert.Equal(QuotesManagerError.ErrorCode.BadArgument, error.Code);
			Assert.Equal(new[] { "completed" }, recorder.Events);
		}

		[Fact]
		public void tasksKeepWhatTheyWereCreatedWithUntilDisposed()
		{
			using var host = new Host(Host.Minutes("EUR/USD", Monday, 3));
			host.updateInstruments();
			var recorder = new Recorder();
			DateTime end = Monday.AddHours(5);
			// prepare is not in a using declaration, so it can be disposed by hand at the end.
			var prepare = host.Manager.createPrepareQuotesTask("EUR/USD", Monday, end, 5, "H1", recorder);
			Assert.Equal((Task.TaskType.PrepareQuotesTask, "EUR/USD", Monday, end, 5, "H1", recorder),
				(prepare.Type, prepare.getInstrument(), prepare.getStartDate(), prepare.getEndDate(), prepare.getQuotesCount(),
				prepare.getTimeframe(), (IPrepareQuotesCallback)prepare.getCallback()));
			using var receive = host.Manager.createReceiveBarQuotesTask("EUR/USD", Monday, end, 7, "D1", recorder);
			Assert.Equal((Task.TaskType.ReceiveBarQuotesTask, "EUR/USD", Monday, end, 7, "D1", recorder),
				(receive.Type, receive.getInstrument(), receive.getStartDate(), receive.getEndDate(), receive.getQuotesCount(),
				receive.getTimeframe(), (IReceiveBarQuotesCallback)receive.getCallback()));
			using var remove = host.Manager.createRemoveQuotesTask("EUR/USD", "m1", recorder);
			// getYear returns years in the order they were added, so index 1 is 2024.
			remove.addYear(2023);
			remove.addYear(2024);
			Assert.Equal((Task.TaskType.RemoveQuotesTask, "EUR/USD", "m1", 2, 2024, recorder),
				(remove.Type, remove.getInstrument(), remove.getTimeframe(), remove.getYearsCount(), remove.getYear(1),
				(IRemoveQuotesCallback)remove.getCallback()));
			using var catalog = host.Manager.createUpdateQuotesCatalogTask("EUR/USD", "m1", recorder);
			Assert.Equal((Task.TaskType.UpdateQuotesCatalogTask, "EUR/USD", "m1", recorder),
				(catalog.Type, catalog.getInstrument(), catalog.getTimeframe(), (IUpdateQuotesCatalogCallback)catalog.getCallback()));
			using var instruments = host.Manager.createUpdateInstrumentsTask(recorder);
			Assert.Equal((Task.TaskType.UpdateInstrumentsTask, recorder),
				(instruments.Type, (IUpdateInstrumentsCallback)instruments.getCallback()));

			// After Dispose even Type throws, and executeTask refuses the task with
			// InvalidOperationException.
			prepare.Dispose();
			Assert.Throws<InvalidOperationException>(() => prepare.getInstrument());
			Assert.Throws<InvalidOperationException>(() => prepare.Type);
			Assert.Throws<InvalidOperationException>(() => host.Manager.executeTask(prepare));
		}
	}
}
