using System;

namespace Ralvotor.QuotesMgr
{
	/// <summary>
	/// Represents quotes manager task.
	/// </summary>
	public abstract class Task : IDisposable
	{
		/// <summary>
		/// Task type.
		/// </summary>
		public enum TaskType
		{
			/// <summary>
			/// update instruments task.
			/// </summary>
			UpdateInstrumentsTask = 0,

			/// <summary>
			/// update quotes catalog task.
			/// </summary>
			UpdateQuotesCatalogTask = 1,

			/// <summary>
			/// prepare quotes task.
			/// </summary>
			PrepareQuotesTask = 2,

			/// <summary>
			/// receive bar quotes task.
			/// </summary>
			ReceiveBarQuotesTask = 3,

			/// <summary>
			/// remove quotes task.
			/// </summary>
			RemoveQuotesTask = 4
		};
		
		/// <summary>
		/// Protected constructor.
		/// </summary>
		protected Task()
		{
		}

		/// <summary>
		/// Task type.
		/// </summary>
		public abstract TaskType Type { get; }
		
		/// <summary>
		/// release resources.
		/// </summary>
		public abstract void Dispose();

		/// <summary>
		/// Implementations return the handle passed to native calls; it must stay valid while the
		/// task is in use and be given up in Dispose.
		/// </summary>
		internal abstract System.IntPtr getNative();	// returns native pointer for use with native methods
	}
}
