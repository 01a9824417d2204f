/*
 * Raises reader mode change events at times scheduled in the database. A caching timer reloads the
 * scheduled actions from a stored procedure, once at Start and then every _cachingInterval
 * minutes. A one-minute polling timer picks the actions whose time falls in the current minute,
 * narrowed to ReadersToMonitor when that is set, and raises OnReaderModeChange for each one on the
 * thread pool. _listLock guards _rtzs between the two timers. Stop halts both timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using GardaVia.PacsCmn;
namespace GardaVia.LnlOpenAccess
{
	internal class OaReaderTzModeMonitor
	{
		internal const string SETTINGS_ENABLED_KEY = "rtzmEnabled";
		internal const string SETTINGS_POLLING_TIME_KEY = "rtzmPollingMinutes";
		/// <summary>
		/// Used as the EventUID of every event raised here.
		/// </summary>
		internal const string SIMULATED_SERIALNUM = "OaReaderTzModeMonitor";
		private const int DEF_CACHE_MINUTES = 60; // a full DB lookup

		/// <summary>
		/// Stays 60 unless the constructor is given a value.
		/// </summary>
		int _cachingInterval = DEF_CACHE_MINUTES; // time in minutes for the timezone transition cache to expire/reload

		string _dbConnectionString;
		object _listLock = new object();
		/// <summary>
		/// Replaced in Start; the initial instances let Stop run before Start.
		/// </summary>
		Timer _pollingTimer = new Timer();

		Timer _cachingTimer = new Timer();
		/// <summary>
		/// Replaced as a whole list on each reload, never changed in place.
		/// </summary>
		List<ScheduledReaderTzModeAction> _rtzs = new List<ScheduledReaderTzModeAction>();
		private const string _STORED_PROC_NAME = "[dbo].[UDO_SP_TimezoneReaderModes]";  // THIS MUST BE CREATED IN THE CUSTOMERS LENEL DATABASE - IT IS NOT PART OF ANY ZENLEREL OR LENEL DATABASE!

		/// <summary>
		/// When null or empty, every cached action whose time is now raises an event.
		/// </summary>
		internal IEnumerable<IReader> ReadersToMonitor;

		// Call this event to report on the Reader Modes
		public event ReaderModeChangeEventHandler OnReaderModeChange;

		internal OaReaderTzModeMonitor(int? cachingInterval, string connString, IEnumerable<IReader> readersToMonitor)
		{
			if (cachingInterval.HasValue)
			{
				_cachingInterval = cachingInterval.Value;
			}
			_dbConnectionString = connString;
			ReadersToMonitor = readersToMonitor;
		}

		internal void Start()
		{
			// Start throws here, before either timer is created.
			if (string.IsNullOrEmpty(_dbConnectionString))
			{
				throw new InvalidOperationException("No database connection string.");
			}

			_cachingTimer = new Timer();
			// Minutes are converted to milliseconds, e.g. 60 gives 3,600,000.
			_cachingTimer.Interval = TimeSpan.FromMinutes(_cachingInterval).TotalMilliseconds;
			_cachingTimer.AutoReset = true;
			_cachingTimer.Elapsed += CachingTimer_Elapsed;
			// Call this once, at time zero, so it doesn't have to wait until the interval 
			CachingTimer_Elapsed(null, null);
			// The list is already loaded when caching starts, so the first poll has data.
			_cachingTimer.Start();

			_pollingTimer = new Timer();
			// TimezoneIsNow matches to the minute, so polling runs once a minute.
			_pollingTimer.Interval = TimeSpan.FromMinutes(1).TotalMilliseconds; // force this to every minute
			_pollingTimer.AutoReset = true;
			_pollingTimer.Elapsed += PollingTimer_Elapsed;
			_pollingTimer.Start();
		}

		internal void Stop()
		{
			_cachingTimer.Stop();
			_pollingTimer.Stop();
		}


		/// <summary>
		/// The method is async void, so every exception is caught inside it.
		/// </summary>
		private async void PollingTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				List<ScheduledReaderTzModeAction> rtzsToCheck = new List<ScheduledReaderTzModeAction>();
				// Matches are copied out under the lock, so events are raised without holding it.
				lock (_listLock)
				{
					if (ReadersToMonitor != null && ReadersToMonitor.Any())
					{
						// IDs are compared as strings, so panel 3 matches PanelID "3" but not
						// "03".
						rtzsToCheck = _rtzs.Where(r => TimezoneIsNow(r.UtcTime) && ReadersToMonitor.Any(ir => ir.PanelID == r.PanelId.ToString() && ir.ReaderID == r.ReaderId.ToString())).ToList();
					}
					else
					{
						rtzsToCheck = _rtzs.Where(r => TimezoneIsNow(r.UtcTime)).ToList();
					}
					
				}

				var tasks = new List<Task>();
				foreach (var rtz in rtzsToCheck)
				{
					try
					{
						log.Debug($"Timezone/Reader Mode activated. Reader: [{rtz.ReaderName}] Timezone: [{rtz.TzName}]. mode: [{rtz.Mode}]");

						ReaderModeChangeEvent rmce = new ReaderModeChangeEvent
						{
							Reader = new Lnl_Reader { ReaderID = rtz.ReaderId.ToString(), PanelID = rtz.PanelId.ToString(), Name = rtz.ReaderName },
							ReaderMode = new ReaderMode { AccessMode = rtz.Mode }.DoorMode,
							ReaderModeChangeReason = new ReaderModeChangeReason
							{
								Initiator = ReaderModeChangeInitiator.Function,
								// We can come up with some simulated reason for 'why' the mode was changed,
								// although it may be more appropriate to report the timezone that caused the mode to chang
								FunctionName = rtz.TzName
							},
							EventUID = SIMULATED_SERIALNUM,
							Time = rtz.UtcTime
						};
						// Each event is raised on its own thread-pool task.
						tasks.Add(Task.Run(() => OnReaderModeChange?.Invoke(rmce)));

						log.Debug($"Sent reader/timezone mode event for Reader: [{rtz.ReaderName}] Timezone: [{rtz.TzName}]. mode: [{rtz.Mode}] time: [{rtz.UtcTime}]");
					}
					catch (Exception ex)
					{
						log.Error($"Error processing timezone/reader mode. Reader: [{rtz.ReaderName}] Timezone: [{rtz.TzName}]. mode: [{rtz.Mode}]", ex);
					}
				}
				// An exception from a handler surfaces here and is logged by the outer catch.
				await Task.WhenAll(tasks);
			}
			catch (Exception ex)
			{
				log.Error("Error checking for reader/timezone modes. Will try again in 1 minute", ex);
			}
		}

		/// <summary>
		/// True when the date, hour and minute equal the local clock DateTime.Now; seconds are
		/// ignored, so 14:05:40 matches any poll from 14:05:00 to 14:05:59.
		/// </summary>
		bool TimezoneIsNow(DateTime utcTime)
		{
			if (utcTime.Date == DateTime.Now.Date)
			{
				if (utcTime.Hour == DateTime.Now.Hour &&
					utcTime.Minute == DateTime.Now.Minute)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Called with null arguments from Start as well as by the timer.
		/// </summary>
		private void CachingTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				log.Debug("Caching reader/timezone modes...");

				using (var conn = new SqlConnection(_dbConnectionString))
				{
					// The query runs inside the lock, so polling waits while the database is read.
					lock (_listLock)
					{
						// Dapper maps the stored procedure's columns by name onto
						// ScheduledReaderTzModeAction.
						_rtzs = conn.Query<ScheduledReaderTzModeAction>(_STORED_PROC_NAME, commandType: CommandType.StoredProcedure).ToList();

						log.Info($"Cached {_rtzs.Count()} upcoming reader/timezone mode actions.");
					}
				}
			}
			catch (Exception ex)
			{
				// On failure the previously cached list stays in use.
				log.Error("Error getting reader timezone information from the database.", ex);
			}
		}

		/// <summary>
		/// Returns "DB_" plus the name of the timezone whose action has this panel, reader and
		/// exact time, e.g. "DB_Unknown Timezone" when none matches; non-numeric IDs make
		/// Convert.ToInt32 throw.
		/// </summary>
		internal string GetTimezoneForEvent(string panelId, string readerId, DateTime eventUtcTime)
		{
			var found = _rtzs.FirstOrDefault(tz => tz.PanelId == Convert.ToInt32(panelId) && tz.ReaderId == Convert.ToInt32(readerId) && tz.UtcTime == eventUtcTime);
			var tzName = found?.TzName ?? "Unknown Timezone";
			return $"DB_{tzName}";
		}

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

	}
}
