// Stand-in for Google's Calendar v3 client (Google.Apis.Calendar.v3, not served here): only what this
// project calls, on top of the real Google.Apis package, which formats the query and sends the token.
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            Events = new EventsResource(this);
        }

        public virtual EventsResource Events { get; }

        public override string Name => "calendar";
        public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override string BatchUri => BaseUri + "batch";
        public override string BatchPath => "batch/calendar/v3";
        public override IList<string> Features => new string[0];

        public class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string calendarId) => new ListRequest(_service, calendarId);

        public class ListRequest : ClientServiceRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            public enum OrderByEnum
            {
                [StringValue("startTime")] StartTime,
                [StringValue("updated")] Updated,
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual System.DateTime? TimeMin { get; set; }

            [RequestParameter("showDeleted", RequestParameterType.Query)]
            public virtual bool? ShowDeleted { get; set; }

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("orderBy", RequestParameterType.Query)]
            public virtual OrderByEnum? OrderBy { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "calendars/{calendarId}/events";

            /// <summary>
            /// Only these five query parameters are registered here; Google's ListRequest also
            /// defines others, such as pageToken and q.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                foreach (var name in new[] { "timeMin", "showDeleted", "singleEvents", "maxResults", "orderBy" })
                {
                    RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
                }
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    using Newtonsoft.Json;

    /// <summary>
    /// Google's Events also carries nextPageToken and further fields; this stub keeps only these
    /// three.
    /// </summary>
    public class Events
    {
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
        [JsonProperty("defaultReminders")] public virtual IList<EventReminder> DefaultReminders { get; set; }
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
    }

    public class Event
    {
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
        [JsonProperty("reminders")] public virtual RemindersData Reminders { get; set; }

        public class RemindersData
        {
            [JsonProperty("overrides")] public virtual IList<EventReminder> Overrides { get; set; }
        }
    }

    /// <summary>
    /// Google's EventDateTime also has Date and TimeZone. With neither here, an all-day event reads
    /// as a null DateTime and nothing more.
    /// </summary>
    public class EventDateTime
    {
        /// <summary>The event's dateTime as Google.Apis' serializer reads it: a time with an offset comes in the machine's local time.</summary>
        [JsonProperty("dateTime")] public virtual System.DateTime? DateTime { get; set; }
    }

    public class EventReminder
    {
        [JsonProperty("minutes")] public virtual int? Minutes { get; set; }
    }
}
