using System;
using System.Collections.Concurrent;

#pragma warning disable S3885 // "Assembly.Load" should be used

namespace ElraBex
{
	/// <summary>
	/// Provide the possibility to manage crawlers states.
	/// We need to manage crawlers states
	/// regardless of the crawlers themselves being either an internal to the ES class or an external one.
	/// That's why we added new global static class CrawlersStates 
	/// and now all states of crawlers are stored in one static dictionary.
	/// </summary>
	public sealed class CrawlersStates
	{
		/// <summary>
		/// Start new monitoring thread.
		/// </summary>
		public const string CrawlerStateNew = "New";
		/// <summary>
		/// Crawling data.
		/// </summary>
		public const string CrawlerStateRun = "Run";
		/// <summary>
		/// Pause.
		/// </summary>
		public const string CrawlerStateStop = "Stop current iteration";
		/// <summary>
		/// Restart the current iteration from scratch.
		/// </summary>
		public const string CrawlerStateRestart = "Restart";
		/// <summary>
		/// Pause for some time.
		/// </summary>
		public const string CrawlerStatePause = "Pause";
		/// <summary>
		/// Resume from pause.
		/// </summary>
		public const string CrawlerStateResume = "Resume";
		/// <summary>
		/// Stop crawling route and delete monitoring thread.
		/// </summary>
		public const string CrawlerStateDelete = "Delete";
		/// <summary>
		/// Wait.
		/// </summary>
		public const string CrawlerStateWait = "Wait";
		/// <summary>
		/// State shown while waiting for the next iteration.
		/// To save space for long values in UI we set CrawlerStateEmpty = " ".
		/// </summary>
		public const string CrawlerStateEmpty = " ";
		/// <summary>
		/// Instance of sealed (static) crawlers states class.
		/// </summary>
		private static readonly CrawlersStates instance = new CrawlersStates();

		/// <summary>
		/// Global static thread safe dictonary for crawlers states manipulations.
		/// </summary>
		private ConcurrentDictionary<string, CrawlerProperties> _dictCrawlers;

		/// <summary>
		/// Class store current action and the start time.
		/// </summary>
		private class CrawlerProperties
		{
			/// <summary>
			/// Current action of the crawling.
			/// </summary>
			private string _sAction;

			/// <summary>
			/// Start time of the crawler.
			/// </summary>
			private DateTime? _dtStart;

			/// <summary>
			/// Current action of the crawling.
			/// </summary>
			public string sAction => _sAction;

			/// <summary>
			/// Start time of the crawler.
			/// </summary>
			public DateTime? dtStart => _dtStart;

            /// <summary>
            /// Set new current action.
            /// </summary>
            /// <param name="sNewAction"></param>
            public void SetAction(string sNewAction)
            {
                _sAction = sNewAction;
            }

            /// <summary>
            /// Set new start time.
            /// </summary>
            /// <param name="dtStartTime"></param>
            public void SetStartDate(DateTime? dtStartTime)
            {
                _dtStart = dtStartTime;
            }
        }

		/// <summary>
		/// Instance of sealed (static) crawlers states class.
		/// </summary>
		public static CrawlersStates Instance { get { return instance; } }

		/// <summary>
		/// Creates an empty crawlers dictionary.
		/// </summary>
		public CrawlersStates()
		{
			// Each new instance gets its own dictionary. Only the object behind Instance is
			// shared.
			_dictCrawlers = new ConcurrentDictionary<string, CrawlerProperties>();
		}

		/// <summary>
		/// Set current action for crawler.
		/// </summary>
		/// <param name="sCrawlerId">ID as route name.</param>
		/// <param name="sCurrentAction">Current action.</param>
		/// <param name="dtStart">Date and time when monitoring thread was started first time or resumed from the pause.</param>
		public void Set(string sCrawlerId, string sCurrentAction, DateTime? dtStart = null)
		{
            // The first Set for an id creates its entry and later calls reuse it, so a crawler's
            // state and start time live on one shared object.
            CrawlerProperties properties = _dictCrawlers.GetOrAdd(sCrawlerId, x => new CrawlerProperties());

            properties.SetAction(sCurrentAction);

            // A null start time leaves the earlier start time in place, so a plain state change
            // does not restart the period timer.
            if (dtStart != null)
            {
                properties.SetStartDate(dtStart);
            }
        }

		/// <summary>
		/// Get current action for crawler.
		/// </summary>
		/// <param name="sCrawlerId">ID as route name.</param>
		/// <returns>Current action.</returns>
		public string Get(string sCrawlerId)
		{
            CrawlerProperties properties;
            if (!_dictCrawlers.TryGetValue(sCrawlerId, out properties))
            {
                // An id that was never set, or has been removed, reads as "New".
                return CrawlerStateNew;
            }

			return properties.sAction;
		}

		/// <summary>
		/// Get the start time for crawler.
		/// </summary>
		/// <param name="sCrawlerId">ID as route name.</param>
		/// <returns>Start time, or null if not set.</returns>
		public DateTime? GetStartTime(string sCrawlerId)
		{
            CrawlerProperties properties;
            if (!_dictCrawlers.TryGetValue(sCrawlerId, out properties))
            {
                return null;
            }

            return properties.dtStart;
		}

		/// <summary>
		/// Check whether the time is elapsed.
		/// </summary>
		/// <param name="sCrawlerId">ID as route name.</param>
		/// <param name="iPeriod">Period in minutes for timeout to start new monitoring thread.</param>
		/// <returns>True - time to start new monitoring thread, else - not yet.</returns>
		public bool IsTimeToStart(string sCrawlerId, int iPeriod)
		{
            DateTime? dtStartTime = GetStartTime(sCrawlerId);
            if (dtStartTime != null)
            {
                // The start time is compared with UtcNow, so callers must store it in UTC. With a
                // 30 minute period and a start at 10:00 UTC, this returns true from 10:30 on,
                // including 10:30 itself. A period of zero or less is due at once.
                if (DateTime.Compare(((DateTime)dtStartTime).AddMinutes(iPeriod), DateTime.UtcNow) <= 0)
                {
                    return true;
                }

                return false;
            }

            // With no start time recorded, the crawler is always due to start.
            return true;
        }

		/// <summary>
		/// Remove crawler route from the dictionary.
		/// </summary>
		/// <param name="sCrawlerId">ID as route name.</param>
		public void Remove(string sCrawlerId)
		{
			// Removing an id that is not present does nothing.
			if (_dictCrawlers.ContainsKey(sCrawlerId))
			{
				CrawlerProperties valueToRemove;
				_dictCrawlers.TryRemove(sCrawlerId, out valueToRemove);
			}
		}
	}
}
