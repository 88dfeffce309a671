/*
 * Exposes candle-period arithmetic and trading-calendar queries implemented in the native
 * quotesmgr2_shim library. Each public method converts DateTime arguments to doubles with
 * TimeConverter, calls the matching extern function, and converts the returned doubles back. The
 * static constructor makes ShimLoader initialize before any of these extern functions is first
 * resolved. Methods that return a bool write their ref outputs only when the native call reports
 * success.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralvotor.QuotesMgr
{
	public class CandlePeriod
	{
		/// <summary>
		/// Runs before the first static member access, so ShimLoader's static constructor has
		/// already located the config file and loaded the shim from the configured folder; load()
		/// itself does nothing.
		/// </summary>
		static CandlePeriod()
		{
			//initialize static data in dll wrapper
			ShimLoader.load();
		}

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool CandlePeriod_validate(int unit, int unitLength);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool CandlePeriod_parsePeriod([MarshalAs(UnmanagedType.LPStr)] string name, ref int unit, ref int unitLength);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool CandlePeriod_getCandle(double time, out Double start, out double end, int unit, int unitLength, int startHourOffset, int startWeekOffset);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern double CandlePeriod_getTradingDayStart(Double time, int startHourOffset);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CandlePeriod_getTradingMonth(Double time, out double start, out double end, int startHourOffset);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		private static extern void CandlePeriod_getTradingYear(Double time, out double start, out double end, int startHourOffset);

		[DllImport("quotesmgr2_shim", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		private static extern bool CandlePeriod_isNonTrading(Double date, int startHourOffset, out double lastend);


		public enum Unit
		{
			/// <summary>
			/// The int casts below pass these ordinals (Tick 0 through Month 5) to native code, so
			/// reordering them changes what the native side receives.
			/// </summary>
			Tick, Minute, Hour, Day, Week, Month
		};

		public static bool validate(Unit unit, int unitLength)
		{
			return CandlePeriod_validate((int)unit, unitLength);
		}

		public static bool parsePeriod(string name, ref Unit unit, ref int unitLength)
		{
			// The caller's current unit goes in as an int, and whatever the native side writes
			// back is cast to Unit with no range check.
			int nativeUnit = (int)unit;
			bool retVal = CandlePeriod_parsePeriod(name, ref nativeUnit, ref unitLength);
			unit = (Unit)nativeUnit;
			return retVal;
		}

		public static bool getCandle(DateTime time, ref DateTime start, ref DateTime end, Unit unit, int unitLength, int startHourOffset, int startWeekOffset)
		{
			double s, e;
			bool retVal = CandlePeriod_getCandle(TimeConverter.dateTimeToDouble(time), out s, out e, (int)unit, unitLength, startHourOffset, startWeekOffset);
			// On failure, start and end keep the caller's values, so callers must check the return
			// value before using them.
			if (retVal)
			{
				start = TimeConverter.doubleToDateTime(s);
				end = TimeConverter.doubleToDateTime(e);
			}
			return retVal;
		}

		public static DateTime getTradingDayStart(DateTime time, int startHourOffset)
		{
			return TimeConverter.doubleToDateTime(CandlePeriod_getTradingDayStart(TimeConverter.dateTimeToDouble(time), startHourOffset));
		}

		public static void getTradingMonth(DateTime time, ref DateTime start, ref DateTime end, int startHourOffset)
		{
			double s, e;
			CandlePeriod_getTradingMonth(TimeConverter.dateTimeToDouble(time), out s, out e, startHourOffset);
			// No success flag exists here, so start and end are always overwritten with whatever
			// the native call produced.
			start = TimeConverter.doubleToDateTime(s);
			end = TimeConverter.doubleToDateTime(e);
		}

		public static void getTradingYear(DateTime time, ref DateTime start, ref DateTime end, int startHourOffset)
		{
			double s, e;
			CandlePeriod_getTradingYear(TimeConverter.dateTimeToDouble(time), out s, out e, startHourOffset);
			start = TimeConverter.doubleToDateTime(s);
			end = TimeConverter.doubleToDateTime(e);
		}

		public static bool isNonTrading(DateTime date, int startHourOffset, ref DateTime lastend)
		{
			double le;
			bool retVal = CandlePeriod_isNonTrading(TimeConverter.dateTimeToDouble(date), startHourOffset, out le);
			// lastend is only assigned when the date is reported as non-trading; otherwise it is
			// left as passed.
			if (retVal)
			{
				lastend = TimeConverter.doubleToDateTime(le);
			}
			return retVal;
		}
	}
}
