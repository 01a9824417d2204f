/*
 * Checks the health of an OpenAccess connection in a background loop. Each cycle connects when not
 * online, runs a one-row panel query and, in hardware modes, sends a heartbeat event and waits for
 * it to come back through a filtered event listener. The checks record failures in a shared
 * notification object. The loop raises OnPacsApiStatusChange only when the status flips between
 * Online and Offline. When auto restart is on and enough failures in a row are counted, the
 * configured services are restarted. StopMonitoring sets a cancel flag, which the loop sees only
 * after its current delay.
 */
using log4net;
using GardaVia.Configuration;
using GardaVia.PacsCmn;
using GardaVia.PacsCmn.LinqProviders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GardaVia.LnlOpenAccess
{
	public class OpenAccessApiMonitor : PacsMonitor
	{
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		OAContext _context;
		bool HardwareEventSuccess { get; set; }
		bool SoftwareEventSuccess { get; set; }
		bool DataQuerySuccess { get; set; }
		/// <summary>
		/// Rebuilt at the start of every cycle; ValidConnection, ValidQuery and
		/// CheckHardwareListener add offline details to it, and the loop passes it to
		/// OnPacsApiStatusChange.
		/// </summary>
		PacsApiStatusChangeNotification _notification;
		/// <summary>
		/// The hardware listener is kept across successful cycles. It is disposed and nulled after
		/// a failed cycle and in StartMonitoring, StopMonitoring and RestartServices, so the next
		/// CheckHardwareListener builds a new one.
		/// </summary>
		OaEventQuery<OaHardwareEvent> _pacsMonitorQry;

		public OpenAccessApiMonitor(AccessControlContext context, ApiMonitoringConfigElement config) : base (context, config)
		{
			// The cast throws InvalidCastException if the context is not an OAContext.
			_context = (OAContext) context;
			Config = config;
			// Starting in Restoring means the first cycle both connects in ValidConnection and, if
			// it succeeds, raises the Online notification.
			CurrentApiStatus = PacsApiStatus.Restoring;
		}

        public override event PacsApiStatusChangeEvent OnPacsApiStatusChange;
        public override event PacsMonitoringStoppedEvent OnPacsMonitorStopped;

        /// <summary>
        /// Starts the loop without awaiting it, so the caller never sees exceptions that escape the
        /// loop; StartMonitoringAsync returns the loop's task instead.
        /// </summary>
        public override void StartMonitoring()
		{
            if (_pacsMonitorQry != null)
            {
                _pacsMonitorQry.Dispose();
            }
            _pacsMonitorQry = null;
            CancelRequested = false;
			Task.Run(() => MonitorEventListeners());

		}

		/// <summary>
		/// The returned task completes only after CancelRequested is set and the loop's current
		/// delay has ended.
		/// </summary>
		public override Task StartMonitoringAsync()
		{
			if (_pacsMonitorQry != null)
			{
				_pacsMonitorQry.Dispose();
			}
			_pacsMonitorQry = null;
			CancelRequested = false;
			return MonitorEventListeners();
		}


        /// <summary>
        /// Runs one health cycle per pass until cancelled. A success waits PollingTimeMinutes
        /// before the next pass; a failure waits 30 seconds.
        /// </summary>
        private async Task MonitorEventListeners()
		{
			while (!CancelRequested)
			{
				IsWorkerRunning = true;


				_notification = new PacsApiStatusChangeNotification();

				// The checks short-circuit in order: a failed connection skips the query, and a
				// failed query skips the heartbeat check.
				if (ValidConnection() &&
					await ValidQuery() &&
					await ValidEventSubscriptions())
				{
					if (CurrentApiStatus != PacsApiStatus.Online)
					{
						log.Info("OpenAccess is back online.  Send notification");
						CurrentApiStatus = PacsApiStatus.Online;
						try
						{
							// Invoking handlers through an awaited Task.Run lets a handler's
							// exception reach the catch below instead of ending the loop.
							await Task.Run(() =>
							{
								OnPacsApiStatusChange?.Invoke(_notification);
							});
						}
						catch (Exception ex)
						{
							log.Error("Exception caught sending online notification", ex);
						}
					}
					_failureCount = 0;
					LastSuccess = DateTime.UtcNow;
					//Start the next run
					HardwareHeartbeatReceived = true;
					await Task.Delay(TimeSpan.FromMinutes(Config.PollingTimeMinutes));
				}
				else
				{
					// Counts consecutive failed cycles; a success resets the count. With
					// FailuresBeforeServiceRestart 3, the third failure in a row triggers
					// RestartServices, and a true result starts the count over.
					_notification.FailureCount = ++_failureCount;
					if (CurrentApiStatus != PacsApiStatus.Offline)
					{
						log.Warn("API is offline.  Send notification");
						CurrentApiStatus = PacsApiStatus.Offline;
						try
						{
							await Task.Run(() =>
							{
								OnPacsApiStatusChange?.Invoke(_notification);
							});
						}
						catch (Exception ex)
						{
							log.Error("Exception caught sending offline notification", ex);
						}
					}
					if (Config.AutoRestartOnFailure && _failureCount >= Config.FailuresBeforeServiceRestart)
					{
						log.Info($"{_failureCount} consecutive API failures from PACS. Restarting API and Recreating event listeners.");
						if (await RestartServices())
						{
							log.Info("Event listeners recreated successfully.");
							_failureCount = 0;
						}
						else
						{
							log.Error("Error restarting one or more services. Service will try again at next polling interval if interface is still offline.");
                        }
					}
                    else
                    {
						if (Config.AutoRestartOnFailure)
						{
							log.Info($"API is offline. This has happened {_failureCount} consecutive times. If this happens {Config.FailuresBeforeServiceRestart} times in a row, API service and event listeners will restart.");
                        }
                    }
                    // Dropping the listener makes the next CheckHardwareListener register a new
                    // one instead of reusing this one.
                    if (_pacsMonitorQry != null)
					{
						_pacsMonitorQry.Dispose();
					}
					_pacsMonitorQry = null;
					log.Info($"OpenAccess has gone offline. Monitoring will re-attempt connection in 30 seconds.");
					await Task.Delay(TimeSpan.FromSeconds(30));
				}
			}
			IsWorkerRunning = false;
			log.Debug("API Monitoring cancelled. Monitor thread stopping.");
			OnPacsMonitorStopped?.Invoke(this);
		}

		/// <summary>
		/// Only the hardware modes start CheckHardwareListener. For SoftwareEvents and other values
		/// nothing is awaited, and the result rests on the notification's Status as the earlier
		/// steps left it.
		/// </summary>
		async Task<bool> ValidEventSubscriptions()
		{
			List<Task> taskList = new List<Task>();

			switch (Config.MonitoringType)
			{
				case PacsMonitoringOptions.HardwareEvents:
				case PacsMonitoringOptions.HardwareSoftwareEvents:
					taskList.Add(Task.Run(() => CheckHardwareListener()));
					break;
				case PacsMonitoringOptions.SoftwareEvents:
				default:
					break;
			}
			await Task.WhenAll(taskList);
			// CheckHardwareListener reports failure by setting the notification's Status to
			// Offline, not through a return value or an exception.
			if (_notification.Status == PacsApiStatus.Online)
			{
				return true;
			}
			return false;
		}

		async Task<bool> ValidQuery()
		{
			try
			{
				await CheckQuery();
			}
			catch (Exception ex)
			{
				log.Error("Exception caught querying DataConduIT.  PACS API offline", ex);
				_notification.Status = PacsApiStatus.Offline;
				_notification.OfflineDetails.Add(new ApiStatusChangeDetails()
				{
					InnerException = ex,
					FailedAction = ApiFailedAction.ApiConnection,
					ServiceName = string.Empty

				});
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns false after recording the connection exception as an ApiConnection failure; the
		/// loop then counts the cycle as failed.
		/// </summary>
		bool ValidConnection()
		{
			try
			{
				if (CurrentApiStatus != PacsApiStatus.Online)
				{
					//only connect to the API if we need to.  Otherwise subsequent startups of the client will fail because
					//the api is limited to a single connection.
					_context.Connect();
				}
				return true;
			}
			catch (Exception ex)
			{
				log.Error("Exception caught connecting to DataConduIT.  PACS API offline", ex);
				_notification.Status = PacsApiStatus.Offline;
				_notification.OfflineDetails.Add(new ApiStatusChangeDetails()
				{
					InnerException = ex,
					FailedAction = ApiFailedAction.ApiConnection,
					ServiceName = string.Empty

				});
			}
			return false;
		}

		async Task CheckQuery()
		{
			try
			{
				DataQuerySuccess = false;

				log.Debug("Querying PACS to validate connection.");

				// Fetches at most the first panel with ID above 0 and discards it; only whether
				// the query completes matters. Errors are logged and rethrown so that ValidQuery
				// can record them.
				var panels = await _context.ExecuteQuery<Lnl_Panel>(p => p.ID > 0).FirstOrDefaultAsync();

				log.Debug("Pacs connection monitoring query returned successfully.");
				DataQuerySuccess = true;
			}
			catch (Exception ex)
			{
				log.Error("Error retrieving panels list to test PACS connection.", ex);
				throw;
			}
		}

		/// <summary>
		/// Registers the listener if none exists, sends the heartbeat after a 5-second pause, then
		/// waits for it to come back. Each failure path sets Status to Offline, adds a detail
		/// naming the failed action, and returns without throwing.
		/// </summary>
		async Task CheckHardwareListener()
		{
			int timer = 0,
				interval = 5;

			HardwareEventSuccess = false;

			if (_pacsMonitorQry == null)
			{
				// Builds the predicate e => e.event_source_name == this.Config.PacsAlarmSource
				// from the getter methods, for EventQueryTranslator to turn into the listener's
				// filter.
				var param = System.Linq.Expressions.Expression.Parameter(typeof(OaHardwareEvent), "e");
				var expression = System.Linq.Expressions.Expression.Lambda<Func<OaHardwareEvent, bool>>(//wrap it in a lambda
					//build the Equals
					System.Linq.Expressions.Expression.Equal(
						System.Linq.Expressions.Expression.Property(//you can you this for MemberAccess, but param evaluate to a paremter instead of a member
							param, typeof(OaHardwareEvent).GetMethod("get_event_source_name", Type.EmptyTypes))
						, System.Linq.Expressions.Expression.Property(System.Linq.Expressions.Expression.Property(System.Linq.Expressions.Expression.Constant(this), typeof(PacsMonitor).GetMethod("get_Config", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null))
					, typeof(ApiMonitoringConfigElement).GetMethod("get_PacsAlarmSource", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null))
					)
				, param);//you need param here because expression don't have the references for it, and compiler will judge it as a outside variable.

				var description = new EventQueryTranslator<OaHardwareEvent>(expression).Translate();
				_pacsMonitorQry = new OaEventQuery<OaHardwareEvent>(_context, description, isDurable: false);
				_pacsMonitorQry.LogDebugAllEventProperties = false;
				_pacsMonitorQry.OnBusinessEventReceived += PacsMonitorQry_HardwareEventReceived;
				try
				{
					_pacsMonitorQry.StartListening();
				}
				catch (Exception ex)
				{
					log.Error("Exception caught registering for hardware events", ex);
					_notification.Status = PacsApiStatus.Offline;
					_notification.OfflineDetails.Add(new ApiStatusChangeDetails()
					{
						FailedAction = ApiFailedAction.EventRegistration,
						InnerException = ex
					});
					return;
				}

				log.Debug($"PACS Hardware Event monitor query started with filter [Description = '{Config.HeartbeatMessage}']");
			}

			//Send a heartbeat.  We will get the same message from the listener.
			log.Debug("Sending heartbeat to PACS.");
			// The flag is cleared before sending, so only a heartbeat handled by
			// PacsMonitorQry_HardwareEventReceived after this point counts.
			HardwareHeartbeatReceived = false;
			try
			{
				log.Info($"Waiting 5 second, then sending heartbeat event to PACS: [{Config.HeartbeatMessage}]");
				await Task.Delay(TimeSpan.FromSeconds(5));
				SendEvent(Config.HeartbeatMessage);

				log.Info($"Sent heartbeat event to PACS: [{Config.HeartbeatMessage}]");
			}
			catch (Exception ex)
			{
				log.Error("Exception caught sending event into OnGuard", ex);
				_notification.Status = PacsApiStatus.Offline;
				_notification.OfflineDetails.Add(new ApiStatusChangeDetails()
				{
					FailedAction = ApiFailedAction.EventPublication,
					InnerException = ex
				});

				try
				{
					_pacsMonitorQry?.StopListening();
				}
				catch (Exception iex)
				{
					log.Error("Exception caught stopping event listener", iex);
				}

				return;
			}

			//wait till we get the heartbeat back, or too much time has elapsed
			while (!HardwareHeartbeatReceived &&
					timer < Config.ResponseTimeoutSeconds &&
					!CancelRequested)
			{
				// Polls in 5-second steps, so the wait is rounded up: with ResponseTimeoutSeconds
				// 12 the flag is checked at 5, 10 and 15 seconds. A timeout of 0 or less skips the
				// wait entirely.
				await Task.Delay(TimeSpan.FromSeconds(interval));
				timer += interval;
				if (!HardwareHeartbeatReceived)
				{
					log.Debug($"Waiting on event to be received from PACS to validate heartbeat. Total wait time: {timer} seconds.");
				}
			}

			HardwareEventSuccess = HardwareHeartbeatReceived;

			if (!HardwareHeartbeatReceived)
			{
				log.Error("Hardware heartbeat not received.");
				_notification.Status = PacsApiStatus.Offline;
				_notification.OfflineDetails.Add(new ApiStatusChangeDetails()
				{
					FailedAction = ApiFailedAction.EventNotification
				});

				try
				{
					_pacsMonitorQry?.StopListening();
				}
				catch (Exception iex)
				{
					log.Error("Exception caught stopping event listener", iex);
				}
			}
		}

		/// <summary>
		/// Disposes the listener, then handles each ';'-separated name in ServicesToRestart in
		/// order. For each it sends ServiceRestartInitiated, then ServiceRestartComplete or
		/// ServiceRestartFailed, pausing one second after each notification. A failed restart or an
		/// exception for one service is logged, and the loop moves on. Only an exception outside
		/// the per-service block, such as from creating the service manager or splitting a null
		/// list, returns false.
		/// </summary>
		async Task<bool> RestartServices()
		{
			try
			{
				_pacsMonitorQry?.Dispose();
				_pacsMonitorQry = null;
			}
			catch (Exception ex)
			{
				log.Error("Error stopping software event listener. will restart services anyway.", ex);
			}
			bool retVal = true;
			try
			{
				var svcMan = new ZenlerelServiceManager(Config.ClusterType);
				// Split keeps empty entries, so "a;;b" or a trailing ';' produces a restart
				// attempt with an empty name.
				var svcs = Config.ServicesToRestart.Split(';');

				foreach (var svcName in svcs)
				{
					PacsApiStatusChangeNotification notification = new PacsApiStatusChangeNotification()
					{
						Status = PacsApiStatus.ServiceRestartInitiated,
						FailureCount = _failureCount

					};
					notification.OfflineDetails.Add(new ApiStatusChangeDetails()
					{
						ServiceName = svcName
					});
                    try
                    {
						//send event to notify monitor that we're restarting the service
						await Task.Run(() => OnPacsApiStatusChange?.Invoke(notification));
                        //give monitor a second to process
						await Task.Delay(TimeSpan.FromSeconds(1));
                        log.Info("Restarting Service [" + svcName + "] due to failed heartbeat.");
						
                        if (svcMan.RestartService(svcName))
						{
							notification.Status = PacsApiStatus.ServiceRestartComplete;
							await Task.Run(() => OnPacsApiStatusChange?.Invoke(notification));
							//give monitor a second to process
							await Task.Delay(TimeSpan.FromSeconds(1));
                            log.Info("Service [" + svcName + "] restarted due to failed heartbeat.");

                        }
						else
						{
							notification.Status = PacsApiStatus.ServiceRestartFailed;
							await Task.Run(() => OnPacsApiStatusChange?.Invoke(notification));
							await Task.Delay(TimeSpan.FromSeconds(1));
                            log.Error("Error restarting Service [" + svcName + "]");
                        }

                    }
					catch (Exception ex)
					{
						log.Error("Error restarting service [" + svcName + "].", ex);
					}

				}
			}
			catch (Exception ex)
			{
				log.Error("Error restarting services.", ex);
				retVal = false;
			}

			return retVal; 
		}

		/// <summary>
		/// Runs for each event the listener delivers. Only an event whose associated_text equals
		/// HeartbeatMessage counts as the heartbeat and refreshes LastSuccess.
		/// </summary>
		private void PacsMonitorQry_HardwareEventReceived(OaHardwareEvent hardwareEvent)
		{
			log.Debug($"Received heartbeat from PACS. Event Time: [{hardwareEvent.Time}]. ID: [{hardwareEvent.SerialNumber}]");
			if (hardwareEvent.associated_text == Config.HeartbeatMessage)
			{
				HardwareHeartbeatReceived = true;
				this.LastSuccess = DateTime.UtcNow;
			}
		}

		void SendEvent(string eventText)
		{
			log.Debug($"Sending event to PACS: [{eventText}]");
			_context.SendEvent(this.Config.PacsAlarmSource,
						 eventText);
		}

		/// <summary>
		/// Only sets the flag and drops the listener. The loop exits at its next check, which can
		/// come after a full polling delay, and then raises OnPacsMonitorStopped.
		/// </summary>
		public override void StopMonitoring()
		{
			CancelRequested = true;

			if (_pacsMonitorQry != null)
			{
				_pacsMonitorQry.Dispose();
			}
			_pacsMonitorQry = null;
		}

		public void Dispose()
        {
			StopMonitoring();
        }

    }
}
