/*
 * Runs a command-line pass over the quotes library. It checks the arguments, parses the timeframe
 * and wraps a native manager made over the server folder. Then it runs three tasks in turn:
 * updating the instruments, preparing the quotes of the range and receiving its bars. Each task
 * goes through the one Callback, whose run blocks the main thread until a task-ending callback
 * signals it. Exit code 2 means bad arguments, 1 a failed or canceled task or a
 * QuotesManagerError, and 0 a bar task that completed.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ralvotor.QuotesMgr.Example
{
	/// <summary>
	/// A host program over the native stand-in: it makes a native manager over a server folder,
	/// hands it to the library, updates the instruments, prepares the quotes of a range and prints
	/// the bars of a timeframe.
	/// </summary>
	internal static class Program
	{
		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr QuotesManagerStandIn_create([MarshalAs(UnmanagedType.LPStr)] string serverFolder);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void QuotesManager_release(IntPtr nativeManager);

		private static int Main(string[] args)
		{
			// The five arguments are the server folder, instrument, timeframe, start and end. Any
			// other count exits with 2 before any native call.
			if (args.Length != 5)
			{
				Console.Error.WriteLine("usage: QuotesMgrExample <server folder> <instrument> <timeframe> <start> <end>");
				return 2;
			}
			string instrument = args[1], timeframe = args[2];
			// The invariant culture makes a date such as 2024-01-08 10:00 parse the same way on
			// every machine.
			DateTime start = DateTime.Parse(args[3], CultureInfo.InvariantCulture);
			DateTime end = DateTime.Parse(args[4], CultureInfo.InvariantCulture);
			try
			{
				// CandlePeriod's first use loads the native library (ShimLoader), before the host's
				// own first native call.
				CandlePeriod.Unit unit = CandlePeriod.Unit.Minute;
				// A name that parsePeriod rejects, such as m7, ends the program with exit code 2.
				int length = 1;
				if (!CandlePeriod.parsePeriod(timeframe, ref unit, ref length))
				{
					Console.Error.WriteLine("unknown timeframe: " + timeframe);
					return 2;
				}

				IntPtr nativeManager = QuotesManagerStandIn_create(args[0]);
				using QuotesManager manager = QuotesManagerFactory.create(nativeManager);
				// The host gives up its own handle as soon as the wrapper exists, and every task
				// below still uses the manager.
				QuotesManager_release(nativeManager);
				var callback = new Callback();

				// The list must be updated before getInstruments below, which throws otherwise. A
				// false from run ends the program with 1.
				using (var task = manager.createUpdateInstrumentsTask(callback))
					if (!callback.run(manager, task))
						return 1;
				Instruments instruments = manager.getInstruments();
				for (int i = 0; i < instruments.size(); ++i)
				{
					Instrument item = instruments.get(i);
					Console.WriteLine("{0}: {1:yyyy-MM-dd HH:mm} - {2:yyyy-MM-dd HH:mm}", item.getName(),
						item.getOldestQuoteDate("m1"), item.getLatestQuoteDate("m1"));
				}

				// A quotesCount of 0 keeps the range as given. The subtask total is known before
				// the task runs.
				using (var task = manager.createPrepareQuotesTask(instrument, start, end, 0, timeframe, callback))
				{
					Console.WriteLine("prepare {0}: {1} subtasks", instrument, task.getTotalSubtasks());
					if (!callback.run(manager, task))
						return 1;
				}

				using (var task = manager.createReceiveBarQuotesTask(instrument, start, end, 0, timeframe, callback))
					return callback.run(manager, task) ? 0 : 1;
			}
			catch (Exception e) when (e.GetBaseException() is QuotesManagerError error)
			{
				// GetBaseException reaches the innermost exception, so a QuotesManagerError
				// wrapped inside another exception, such as one raised while the native library
				// loads, still prints and gives 1.
				Callback.print(error);
				return 1;
			}
		}
	}

	/// <summary>
	/// Prints what the tasks report, and signals the callback that ends each task.
	/// </summary>
	internal sealed class Callback : IUpdateInstrumentsCallback, IPrepareQuotesCallback, IReceiveBarQuotesCallback
	{
		/// <summary>
		/// The callback that ends a task sets this event, and WaitOne resets it as it releases run,
		/// so the same object can run the next task.
		/// </summary>
		private readonly AutoResetEvent mEnded = new AutoResetEvent(false);
		/// <summary>
		/// The ending callback writes this before setting the event, and run reads it only after
		/// the wait returns.
		/// </summary>
		private bool mSucceeded;
		/// <summary>
		/// Counts the prepare updates for the progress line. Run sets it back to zero for each
		/// task.
		/// </summary>
		private int mSubtasks;

		/// <summary>Executes the task and waits for its end; true when it completed.</summary>
		public bool run(QuotesManager manager, Task task)
		{
			mSubtasks = 0;
			manager.executeTask(task);
			// Blocks until end is called by one of the task-ending callbacks.
			mEnded.WaitOne();
			return mSucceeded;
		}

		public static void print(QuotesManagerError error)
		{
			Console.WriteLine("QuotesManagerError {0}: {1}", error.Code, error.Message);
		}

		/// <summary>
		/// Every task-ending callback passes through here, so its message prints before run is
		/// released.
		/// </summary>
		private void end(bool succeeded, string message = null)
		{
			if (message != null)
				Console.WriteLine(message);
			mSucceeded = succeeded;
			mEnded.Set();
		}

		private void fail(QuotesManagerError error)
		{
			print(error);
			end(false);
		}

		public void onTaskFailed(UpdateInstrumentsTask task, QuotesManagerError error) => fail(error);
		public void onTaskCompleted(UpdateInstrumentsTask task) => end(true);
		public void onTaskCanceled(UpdateInstrumentsTask task) => end(false, "canceled");

		/// <summary>
		/// An update that carries an error prints it but does not end the task. Only
		/// onTaskCompleted or onTaskCanceled releases run.
		/// </summary>
		public void update(PrepareQuotesTask task, QuotesManagerError error)
		{
			if (error != null)
				print(error);
			else
				Console.WriteLine("prepared {0}/{1}", ++mSubtasks, task.getTotalSubtasks());
		}

		public void onTaskCompleted(PrepareQuotesTask task) => end(true);
		public void onTaskCanceled(PrepareQuotesTask task) => end(false, "canceled");

		public void nextBarQuote(ReceiveBarQuotesTask task, DateTime date, double bidOpen, double bidHigh, double bidLow,
			double bidClose, double bidVolume, double askOpen, double askHigh, double askLow, double askClose, double askVolume)
		{
			// The printed volume is the bid volume.
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
				"{0:yyyy-MM-dd HH:mm} bid {1} {2} {3} {4} ask {5} {6} {7} {8} volume {9}",
				date, bidOpen, bidHigh, bidLow, bidClose, askOpen, askHigh, askLow, askClose, bidVolume));
		}

		public void onTaskCompleted(ReceiveBarQuotesTask task, DateTime lastMinute, double lastMinuteVolume) =>
			end(true, string.Format(CultureInfo.InvariantCulture, "completed: last minute {0:yyyy-MM-dd HH:mm}, volume {1}",
				lastMinute, lastMinuteVolume));

		public void onTaskFailed(ReceiveBarQuotesTask task, QuotesManagerError error) => fail(error);
		public void onTaskCanceled(ReceiveBarQuotesTask task) => end(false, "canceled");
	}
}
