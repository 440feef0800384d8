// Stand-in for Google's Calendar server, which can't be reached here: serves the events list of a calendar file
// (Google's events-list shape) on HttpListener. Usage: GoogleCalendarServer CALENDAR.json [PREFIX]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GoogleCalendarServer
{
    public static class CalendarServer
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8096/calendar/v3/";
            Start(args[0], prefix);
            Console.WriteLine($"Serving {args[0]} at {prefix}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts serving the calendar file at the prefix until the listener is stopped.</summary>
        public static HttpListener Start(string calendarFile, string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var (status, body) = Answer(context.Request, calendarFile);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private static (int, string) Answer(HttpListenerRequest request, string calendarFile)
        {
            if (!Regex.IsMatch(request.Url.AbsolutePath, "/calendars/[^/]+/events$"))
            {
                return (404, "{\"error\":{\"code\":404,\"message\":\"Not Found\"}}");
            }
            // Any Bearer value passes here, whereas Google also checks that the token is valid and
            // unexpired.
            if (request.Headers["Authorization"]?.StartsWith("Bearer ") != true)
            {
                return (401, "{\"error\":{\"code\":401,\"message\":\"Login Required\"}}");
            }
            var calendar = JsonNode.Parse(File.ReadAllText(calendarFile));
            var zone = TimeZoneInfo.FindSystemTimeZoneById((string)calendar["timeZone"] ?? "UTC");
            var query = request.QueryString;
            IEnumerable<JsonNode> items = calendar["items"]?.AsArray() ?? new JsonArray();
            if (query["timeMin"] != null)
            {
                var timeMin = DateTimeOffset.Parse(query["timeMin"]);
                items = items.Where(x => When(x["end"], zone) > timeMin);
            }
            if (query["showDeleted"] != "true")
            {
                items = items.Where(x => (string)x["status"] != "cancelled");
            }
            // startTime ordering is applied here whether or not singleEvents is set, and recurring
            // events are never expanded. Google accepts startTime ordering only with
            // singleEvents=true.
            if (query["orderBy"] == "startTime")
            {
                items = items.OrderBy(x => When(x["start"], zone));
            }
            // Without maxResults, every matching event comes back in one answer, whereas Google
            // pages its results, 250 by default, with nextPageToken for the rest.
            if (query["maxResults"] != null)
            {
                items = items.Take(int.Parse(query["maxResults"]));
            }
            var answer = new JsonObject
            {
                ["timeZone"] = calendar["timeZone"]?.DeepClone(),
                ["defaultReminders"] = calendar["defaultReminders"]?.DeepClone() ?? new JsonArray(),
                ["items"] = new JsonArray(items.Select(x => x.DeepClone()).ToArray()),
            };
            return (200, answer.ToJsonString());
        }

        /// <summary>The instant of an event's start or end: its dateTime, or its all-day date at midnight in the calendar's zone.</summary>
        private static DateTimeOffset When(JsonNode time, TimeZoneInfo zone)
        {
            if (time["dateTime"] != null)
            {
                return DateTimeOffset.Parse((string)time["dateTime"]);
            }
            var date = DateTime.Parse((string)time["date"]);
            return new DateTimeOffset(date, zone.GetUtcOffset(date));
        }
    }
}
