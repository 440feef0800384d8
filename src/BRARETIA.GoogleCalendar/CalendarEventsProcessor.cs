/*
 * Publishes the state of a Google Calendar as three read-only value items on an EWS server:
 * whether an event is in progress, its summary, and the next upcoming event. Each run gets the
 * server through the lazily built DataAdapter, starts it if stopped, rewrites its settings and
 * supported methods, makes sure the three items exist, then lists events from the primary calendar
 * and writes the item values. The order matters: the IsConnected check fills _dataAdapter, which
 * later methods read directly, and the item fields must be set before GetCalendarEvents writes to
 * them. Failures while reading the calendar are only logged, so the items keep their last values.
 */
using Ews.Common;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Mongoose.Common;
using Mongoose.Common.Attributes;
using Mongoose.Ews.Server.Data;
using Mongoose.Ews.Server.Data.Shared;
using Mongoose.Process;
using NodaTime;
using SxL.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace BRARETIA.GoogleCalendar
{
    /// <summary>
    /// <para>A CalendarEventsProcessor object. Inherits from Processor.</para>
    /// </summary>
    public class CalendarEventsProcessor : Processor
    {
        /// <summary>
        /// Authorization asks only for read-only calendar access; events are listed here and never
        /// written.
        /// </summary>
        readonly string[] _scopes = { CalendarService.Scope.CalendarReadonly };

        /// <summary>
        /// Sent as the application name with each Calendar API request.
        /// </summary>
        readonly string _applicationName = "Google Calendar";

        /// <summary>
        /// Number of days before today's local midnight from which events are requested; 0 starts
        /// at midnight today, and 1 starts at midnight the previous day.
        /// </summary>
        [DefaultValue(1)]
        [Range(0, 14)]
        public int CalendarLeadDays { get; set; }

        /// <summary>
        /// Passed as MaxResults; because results are ordered by start time, events beyond this
        /// count after TimeMin are never examined.
        /// </summary>
        [DefaultValue(30)]
        [Range(1, 100)]
        public int MaxRecords { get; set; }

        /// <summary>
        /// When true, an event counts as started once its first reminder is due, so occupancy turns
        /// on ahead of the meeting.
        /// </summary>
        [DefaultValue(true)]
        public bool UseReminderTimeAsPrebook { get; set; }

        /// <summary>
        /// Used both to connect to an existing server and to create a new one.
        /// </summary>
        [Required]
        [DefaultValue("admin")]
        [Tooltip("User name used for Server Address")]
        public string UserName { get; set; }

        [Required]
        [DefaultValue("")]
        [EncryptedString]
        [Tooltip("Password used for Server Address")]
        public string Password { get; set; }

        [Required]
        [DefaultValue("http://localhost:8095/EcoStruxure/DataExchange")]
        [Tooltip("Server Address")]
        public string ServerAddress { get; set; }

        /// <summary>
        /// Name used to find an existing EWS server, and the name given to one created by
        /// CreateEwsServer.
        /// </summary>
        [Required]
        [DefaultValue("Google Calendar Server")]
        [Tooltip("Server Name")]
        public string ServerName { get; set; }

        /// <summary>
        /// OAuth client secret JSON, opened on every run.
        /// </summary>
        [Required]
        [DefaultValue(@"c:\temp\client_secret.json")]
        [Tooltip("Secret File location on computer")]
        public string SecretFile { get; set; }

        /// <summary>
        /// Passed to FileDataStore as a full folder path; granted tokens are cached there between
        /// runs.
        /// </summary>
        [Required]
        [DefaultValue(@"c:\temp\.credentials\google-calendar.json")]
        [Tooltip("Token File location on computer.  DO NOT enter the filename")]
        public string TokenFile { get; set; }

        /// <summary>
        /// Replaces the library's default base URI for the CalendarService.
        /// </summary>
        [Required]
        [DefaultValue("https://www.googleapis.com/calendar/v3/")]
        [Tooltip("Google Calendar API Address")]
        public string CalendarAddress { get; set; }

        /// <summary>
        /// Reading this runs the DataAdapter getter, so the check connects to or creates the server
        /// as a side effect.
        /// </summary>
        private bool IsConnected => DataAdapter != null;

        /// <summary>
        /// Cached adapter, reused across runs until disposal; several methods read this field
        /// directly and rely on DataAdapter having filled it.
        /// </summary>
        EwsServerDataAdapter _dataAdapter;

        private EwsServerDataAdapter DataAdapter
        {
            get
            {
                if (_dataAdapter != null) { return _dataAdapter; }

                try
                {
                    // An existing server with this name is tried first; an ApplicationException is
                    // logged and control falls through to creating one.
                    _dataAdapter = EwsServerDataAdapter.ConnectExisting(ServerName, UserName, Password);
                }
                catch (ApplicationException ex)
                {
                    Logger.LogError(LogCategory.Processor, ex);
                }

                // When connecting did not produce an adapter, a new server is created and cached;
                // an exception from creation leaves the getter.
                return _dataAdapter ?? (_dataAdapter = CreateEwsServer());
            }

            set => _dataAdapter = value;
        }
        /// <summary>
        /// The three published items; CreateCalendarEventObjects looks them up or creates them on
        /// every run.
        /// </summary>
        private EwsValueItem _occupancyItem;
        private EwsValueItem _eventSummary;
        private EwsValueItem _nextEvent;

        /// <summary>
        /// Returns a single cannot-connect prompt when no adapter is available, otherwise an empty
        /// list, even when GetCalendarEvents hit an error and only logged it.
        /// </summary>
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            //Indicate a desire for communication to be done via
            //TLS, at least version 1.2

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (!IsConnected)
            {
                return new List<Prompt> { CreateCannotConnectPrompt() };
            }

            // The server is started only when it is not already running.
            if (!DataAdapter.Server.IsRunning)
            {
                DataAdapter.StartServer();
            }

            // Server settings are rewritten on every run, not only when the server is created.
            EnsureServerParameters();

            CheckCancellationToken();

            CreateCalendarEventObjects();

            GetCalendarEvents();

            return new List<Prompt>();
        }

        private void EnsureServerParameters()
        {
            CheckCancellationToken();

            DataAdapter.ModifyServerIsAutoStart(true);
            DataAdapter.ModifyServerAllowCookies(true);
            // Caps the number of items returned per response at 1000.
            DataAdapter.ModifyServerPageSize(1000);
            DataAdapter.ModifyServerRootContainerItemAlternateId("RootContainer");
            DataAdapter.ModifyServerRootContainerItemDescription("All folders derive from here");

            EnsureSupportedMethods();
        }

        private void EnsureSupportedMethods()
        {
            CheckCancellationToken();

            // GetHistory and SetValues are turned off, so clients can read the items but not write
            // them; values change only through this processor.
            var supportedMethods = new EwsServerMethods
            {
                AcknowledgeAlarmEvents = true,
                ForceValues = true,
                GetAlarmEventTypes = true,
                GetAlarmEvents = true,
                GetAlarmHistory = true,
                GetEnums = true,
                GetHierarchicalInformation = true,
                GetUpdatedAlarmEvents = true,
                UnforceValues = true,
                GetContainerItems = true,
                GetHistory = false,
                GetItems = true,
                GetNotification = true,
                GetValues = true,
                GetWebServiceInformation = true,
                Renew = true,
                SetValues = false,
                Subscribe = true,
                Unsubscribe = true
            };

            DataAdapter.ModifyServerSupportedMethods(supportedMethods);
        }

        /// <summary>
        /// Each item is found by AlternateId, so repeated runs reuse it and do not add duplicates;
        /// a new item is read-only, not forceable, and stays Uncertain until the first calendar
        /// result writes it as Good.
        /// </summary>
        private void CreateCalendarEventObjects()
        {
            if (!_dataAdapter.ValueItems.Any(x => x.AlternateId == "Occupancy"))
            {
                _occupancyItem = _dataAdapter.AddValueItem("Occupancy",
                    "Occupancy Object",
                    string.Empty,
                    EwsValueTypeEnum.Boolean,
                    EwsValueWriteableEnum.ReadOnly,
                    EwsValueForceableEnum.NotForceable,
                    EwsValueStateEnum.Uncertain,
                    string.Empty);
            }
            else
            {
                _occupancyItem = DataAdapter.ValueItems.FirstOrDefault(x => x.AlternateId == "Occupancy");
            }

            if (!_dataAdapter.ValueItems.Any(x => x.AlternateId == "Event Summary"))
            {
                _eventSummary = _dataAdapter.AddValueItem("Event Summary",
                    "Event Summary",
                    string.Empty,
                    EwsValueTypeEnum.String,
                    EwsValueWriteableEnum.ReadOnly,
                    EwsValueForceableEnum.NotForceable,
                    EwsValueStateEnum.Uncertain,
                    string.Empty);
            }
            else
            {
                _eventSummary = DataAdapter.ValueItems.FirstOrDefault(x => x.AlternateId == "Event Summary");
            }

            if (!_dataAdapter.ValueItems.Any(x => x.AlternateId == "Next Event"))
            {
                _nextEvent = _dataAdapter.AddValueItem("Next Event",
                    "Next Event",
                    string.Empty,
                    EwsValueTypeEnum.String,
                    EwsValueWriteableEnum.ReadOnly,
                    EwsValueForceableEnum.NotForceable,
                    EwsValueStateEnum.Uncertain,
                    string.Empty);
            }
            else
            {
                _nextEvent = DataAdapter.ValueItems.FirstOrDefault(x => x.AlternateId == "Next Event");
            }
        }

        private void GetCalendarEvents()
        {
            try
            {
                // AuthorizeAsync is blocked on with .Result; a token cached under the key "user"
                // in the TokenFile folder is reused, otherwise the broker runs the interactive
                // consent flow.
                UserCredential credential;

                // A missing or unreadable secret file throws here, and the outer catch only logs
                // it.
                using (var stream = new FileStream(SecretFile, FileMode.Open, FileAccess.Read))
                {
                    // The token file stores the user's access and refresh tokens, and is created
                    // automatically when the authorization flow completes for the first time.
                    credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                        GoogleClientSecrets.FromStream(stream).Secrets,
                        _scopes,
                        "user",
                        CancellationToken.None,
                        new FileDataStore(TokenFile, true)).Result;
                    Logger.LogTrace(LogCategory.Processor, "Credential file saved to: " + TokenFile);
                }

                // Create Google Calendar API service.
                var service = new CalendarService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = _applicationName,
                    BaseUri = CalendarAddress,
                });

                // Define parameters of request.
                EventsResource.ListRequest request = service.Events.List("primary");
                // Example: at 14:30 with CalendarLeadDays 1, TimeMin is 00:00 on the previous day.
                request.TimeMin = DateTime.Now.Date.AddDays(-1 * CalendarLeadDays);
                request.ShowDeleted = false;
                // Recurring series are expanded into individual instances, which the start-time
                // ordering below requires.
                request.SingleEvents = true;
                request.MaxResults = MaxRecords;
                request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;

                // List events.
                Events events = request.Execute();
                Logger.LogTrace(LogCategory.Processor, "Upcoming events:");
                // A null or empty result list clears all three items through ClearEvent.
                if (events.Items != null && events.Items.Count > 0)
                {
                    bool isEventActive = false;
                    // The calendar's zone ID is looked up in the TZDB provider; an unknown ID
                    // throws and lands in the outer catch.
                    DateTimeZone calendarTimeZone = DateTimeZoneProviders.Tzdb[events.TimeZone];
                    foreach (var eventItem in events.Items)
                    {
                        // All-day events carry only a date, so they are skipped and never mark
                        // occupancy.
                        if (eventItem.Start.DateTime == null || eventItem.End.DateTime == null)
                        {
                            continue;
                        }
                        DateTime? eventStart = eventItem.Start.DateTime; //set the event's start time as the prebooking time, then modify it if the event has a reminder and UseReminderTimeAsPrebook is to to true
                        if (UseReminderTimeAsPrebook)
                        {
                            // Reminder precedence: the event's own overrides first, otherwise the
                            // first calendar default; with neither, the actual start time is kept.
                            if (eventItem.Reminders.Overrides == null || eventItem.Reminders.Overrides.Count == 0) //if there are no event-level overrides for reminders, use the calendar's default reminders
                            {
                                // Example: a 09:00 start with a first default reminder of 10
                                // minutes gives an effective start of 08:50.
                                int? overrideMinutes = events.DefaultReminders != null && events.DefaultReminders.Count > 0 ? events.DefaultReminders[0].Minutes : null; //there should always be a default reminder and the calendar time default will override it
                                if (overrideMinutes != null)
                                {
                                    //multiply the # of minutes by -1 to subtract it from the start time
                                    eventStart = eventItem.Start.DateTime?.AddMinutes(overrideMinutes.Value * (-1));
                                }
                            }
                            else //if there are event-level overrides, use them and not the calendar's default reminders
                            {
                                // Only the first override counts, even when the event defines
                                // several.
                                int? overrideMinutes = eventItem.Reminders.Overrides?[0].Minutes; //only the first overrides value will be used to determine the prebook time, if the event has more than 1
                                if (overrideMinutes != null)
                                {
                                    //multiply the # of minutes by -1 to subtract it from the start time
                                    eventStart = eventItem.Start.DateTime?.AddMinutes(overrideMinutes.Value * (-1));
                                }
                            }
                        }
                        // LocalDateTimeFromDateTime turns the returned time into wall-clock time
                        // on the calendar's zone, and AtStrictly maps that back to UTC; AtStrictly
                        // throws for a time skipped or repeated by a DST change, which ends this
                        // run through the outer catch.
                        LocalDateTime eventStartAsLocal = LocalDateTimeFromDateTime(eventStart, calendarTimeZone); //the API call returns the time in the processor's local time; this is its time on the calendar's clock
                        LocalDateTime eventEndAsLocal = LocalDateTimeFromDateTime(eventItem.End.DateTime, calendarTimeZone); //the API call returns the time in the processor's local time; this is its time on the calendar's clock
                        DateTime eventStartUTC = calendarTimeZone.AtStrictly(eventStartAsLocal).ToDateTimeUtc();
                        DateTime eventEndUTC = calendarTimeZone.AtStrictly(eventEndAsLocal).ToDateTimeUtc();
                        // Both bounds are strict, so an event is not active at exactly its start
                        // or end instant; the first active event in start order wins and the loop
                        // stops.
                        if (DateTime.UtcNow > eventStartUTC && DateTime.UtcNow < eventEndUTC)
                        {
                            Logger.LogTrace("There is currently an active event.");
                            // A missing summary is written as an empty string, not as INACTIVE.
                            if (eventItem.Summary != null)
                            {
                                Logger.LogTrace(string.Format("Event {0} starts {1} and ends {2}", eventItem.Summary, eventStartUTC.ToLocalTime(), eventEndUTC.ToLocalTime()));
                                _dataAdapter.ModifyValueItemValue(_eventSummary, eventItem.Summary, EwsValueStateEnum.Good);
                            }
                            else
                            {
                                Logger.LogTrace(string.Format("Event  starts {0} and ends {1}", eventStartUTC.ToLocalTime(), eventEndUTC.ToLocalTime()));
                                _dataAdapter.ModifyValueItemValue(_eventSummary, "", EwsValueStateEnum.Good);
                            }
                            _dataAdapter.ModifyValueItemValue(_occupancyItem, true, EwsValueStateEnum.Good);
                            isEventActive = true;
                            break;
                        }
                    }
                    // With no active event all three items are reset; when an event is active,
                    // Next Event is written only if a later event exists below.
                    if (!isEventActive)
                    {
                        _dataAdapter.ModifyValueItemValue(_occupancyItem, false, EwsValueStateEnum.Good);
                        _dataAdapter.ModifyValueItemValue(_eventSummary, "INACTIVE", EwsValueStateEnum.Good);
                        _dataAdapter.ModifyValueItemValue(_nextEvent, string.Empty, EwsValueStateEnum.Good);
                    }
                    // Picks the earliest timed event whose actual start, not the reminder-adjusted
                    // one, is later than now; all-day events are excluded by the null check.
                    var nextEvent = events.Items.Where(evt => evt.Start.DateTime != null && calendarTimeZone.AtStrictly(LocalDateTimeFromDateTime(evt.Start.DateTime, calendarTimeZone)).ToDateTimeUtc() > DateTime.UtcNow).OrderBy(evt => evt.Start.DateTime).FirstOrDefault();
                    if (nextEvent != null)
                    {
                        if (nextEvent.Start.DateTime != null)
                        {
                            LocalDateTime nextEventStart = LocalDateTimeFromDateTime(nextEvent.Start.DateTime, calendarTimeZone); //the value is in the processor's local time; this is its time on the calendar's clock
                            DateTime nextEventUTC = calendarTimeZone.AtStrictly(nextEventStart).ToDateTimeUtc();
                            // The start time is shown in the processor machine's local time.
                            _dataAdapter.ModifyValueItemValue(_nextEvent, $"{nextEvent.Summary} - Starting at: {nextEventUTC.ToLocalTime()}", EwsValueStateEnum.Good);
                        }
                    }
                }
                else
                {
                    Logger.LogTrace(LogCategory.Processor, "No upcoming events found.");
                    ClearEvent();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged at trace level with its message only, and no item changes
                // state.
                Logger.LogTrace(LogCategory.Processor, ex.Message);
            }
        }

        /// <summary>
        /// Writes the same inactive state as the no-active-event branch in GetCalendarEvents.
        /// </summary>
        private void ClearEvent()
        {
            _dataAdapter.ModifyValueItemValue(_occupancyItem, false, EwsValueStateEnum.Good);
            _dataAdapter.ModifyValueItemValue(_eventSummary, "INACTIVE", EwsValueStateEnum.Good);
            _dataAdapter.ModifyValueItemValue(_nextEvent, string.Empty, EwsValueStateEnum.Good);
        }

        /// <summary>
        /// MayNotContinue marks this as a failure that stops the run.
        /// </summary>
        private Prompt CreateCannotConnectPrompt()
        {
            return new Prompt
            {
                Message = "Failed to connect to a valid EwsServerDataAdapter.",
                Severity = PromptSeverity.MayNotContinue
            };
        }

        bool _disposed;

        /// <summary>
        /// Overridable
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The base class is disposed on every call, but the adapter is disposed only once.
            if (_disposed) { return; }

            // Skipped when no adapter was ever created.
            _dataAdapter?.Dispose();

            _disposed = true;
        }

        /// <summary>
        /// Creates a server at ServerAddress with the same name and credentials that
        /// ConnectExisting used.
        /// </summary>
        private EwsServerDataAdapter CreateEwsServer()
        {
            return EwsServerDataAdapter.ConnectNew(ServerName,
                ServerAddress,
                string.Empty,
                UserName,
                Password,
                true,
                true);
        }

        /// <summary>
        /// Gets the folder of the executing assembly from its CodeBase URI, unescaping characters
        /// such as %20 before taking the directory name.
        /// </summary>
        private static string AssemblyDirectory
        {
            get
            {
                var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                var path = Uri.UnescapeDataString(uriBuilder.Path);

                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// ToUniversalTime treats an Unspecified or Local value as machine-local time. Example: on
        /// a UTC+1 machine, 10:00 becomes 09:00 UTC, which in a UTC-5 calendar zone is 04:00.
        /// Callers filter out null values before calling this.
        /// </summary>
        private static LocalDateTime LocalDateTimeFromDateTime(DateTime? dateTime, DateTimeZone zone)
        {
            if (dateTime.HasValue)
            {
                return Instant.FromDateTimeUtc(dateTime.Value.ToUniversalTime()).InZone(zone).LocalDateTime;
            }
            else
            {
                throw new ArgumentNullException("DateTime provided had a null value");
            }
        }
    }
}
