/*
 * Runs CalendarEventsProcessor end to end against the local calendar server. Each Run writes
 * calendar.json with the given events, runs the processor with fixed test settings, then reads
 * back the EWS value items it made, keyed by alternate id. The static fields pick a free loopback
 * port and start the server once, and the static constructor then writes the client secret and
 * saved token. Event times are minute offsets from one Now in UTC+9, so a test's expected values
 * line up with what the server returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BRARETIA.GoogleCalendar;
using GoogleCalendarServer;
using Mongoose.Ews.Server.Data;
using Xunit;

namespace Tests
{
    public class CalendarEventsProcessorTests
    {
        static readonly string CalendarFile = Path.Combine(AppContext.BaseDirectory, "calendar.json");
        static readonly string Prefix = $"http://127.0.0.1:{FreePort()}/calendar/v3/";
        /// <summary>
        /// Started on first use of the class and never stopped; the server rereads CalendarFile on
        /// every request, so each Run's rewrite is what the next request sees.
        /// </summary>
        static readonly HttpListener Server = CalendarServer.Start(CalendarFile, Prefix);

        /// <summary>
        /// Runs after the static field initializers above, so the server is already listening; it
        /// reads the secret and token only when a run happens.
        /// </summary>
        static CalendarEventsProcessorTests() => CredentialGeneratorTests.WriteSecretAndToken();

        /// <summary>
        /// Port 0 makes the system choose an unused port, which is read and then released for the
        /// server to bind.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Now in the calendar's zone, Asia/Tokyo, not the machine's, taken once so that a test's times agree to the second.</summary>
        static readonly DateTimeOffset Now = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9));

        /// <summary>A time some minutes from now, as Google gives it in the calendar's zone.</summary>
        static string At(int minutes) => Now.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:sszzz");

        /// <summary>
        /// Start and end are minutes from Now, so Event("Standup", -30, 30) began half an hour ago
        /// and ends half an hour ahead; by default it uses the calendar's default reminders.
        /// </summary>
        static string Event(string summary, int start, int end, string reminders = "{\"useDefault\":true}") =>
            $"{{\"summary\":\"{summary}\",\"start\":{{\"dateTime\":\"{At(start)}\"}},\"end\":{{\"dateTime\":\"{At(end)}\"}},\"reminders\":{reminders}}}";

        /// <summary>
        /// Each server name is a separate in-memory EWS server, so only calls with the same name
        /// share points. The test fails if Execute gives any prompt. ConnectExisting throws unless
        /// the processor made the server with admin/secret, and ToDictionary throws if an alternate
        /// id repeats.
        /// </summary>
        static Dictionary<string, EwsValueItem> Run(string serverName, string items, int defaultReminder = 10, Action<CalendarEventsProcessor> set = null)
        {
            File.WriteAllText(CalendarFile, $"{{\"timeZone\":\"Asia/Tokyo\",\"defaultReminders\":[{{\"method\":\"popup\",\"minutes\":{defaultReminder}}}],\"items\":[{items}]}}");
            var processor = new CalendarEventsProcessor
            {
                CalendarLeadDays = 1, MaxRecords = 30, UseReminderTimeAsPrebook = true, UserName = "admin", Password = "secret",
                ServerAddress = "http://localhost:8095/EcoStruxure/DataExchange", ServerName = serverName, CalendarAddress = Prefix,
                SecretFile = Path.Combine(AppContext.BaseDirectory, "client_secret.json"),
                TokenFile = Path.Combine(AppContext.BaseDirectory, ".credentials/google-calendar.json"),
            };
            // Runs after the defaults above, so a test changes only the one setting it needs.
            set?.Invoke(processor);
            Assert.Empty(processor.Execute());
            processor.Dispose();
            return EwsServerDataAdapter.ConnectExisting(serverName, "admin", "secret").ValueItems.ToDictionary(x => x.AlternateId);
        }

        [Fact]
        public void EventOnNowSetsOccupancySummaryAndNextEvent()
        {
            var items = Run("job", Event("Standup", -30, 30) + "," + Event("Review", 60, 90));

            Assert.Equal(true, items["Occupancy"].Value);
            Assert.Equal("Standup", items["Event Summary"].Value);
            // The start is expected in the machine's local time, because an offset dateTime is
            // read into local time.
            Assert.Equal($"Review - Starting at: {DateTimeOffset.Parse(At(60)).UtcDateTime.ToLocalTime()}", items["Next Event"].Value);
        }

        [Theory]
        [InlineData("{\"useDefault\":false,\"overrides\":[{\"minutes\":30},{\"minutes\":5}]}", 5, true, true)]
        [InlineData("{\"useDefault\":true}", 30, true, true)]
        [InlineData("{\"useDefault\":false,\"overrides\":[{\"minutes\":30}]}", 30, false, false)]
        public void EventIsPrebookedByItsFirstReminderOrTheCalendarDefault(string reminders, int defaultReminder, bool usePrebook, bool occupied)
        {
            // The server name holds every data value, so each case gets fresh points. The event
            // starts in 20 minutes. The first row is occupied, so it is prebooked by its 30-minute
            // override, not the 5. The third row has the same 30 with UseReminderTimeAsPrebook
            // off, and it stays unoccupied.
            var items = Run($"prebook {reminders} {defaultReminder} {usePrebook}", Event("Soon", 20, 50, reminders), defaultReminder,
                x => x.UseReminderTimeAsPrebook = usePrebook);

            Assert.Equal(occupied, items["Occupancy"].Value);
            Assert.Equal(occupied ? "Soon" : "INACTIVE", items["Event Summary"].Value);
            Assert.StartsWith("Soon - Starting at: ", (string)items["Next Event"].Value);
        }

        [Theory]
        [InlineData("all-day", 30)]
        [InlineData("past first", 1)]
        public void EventsAllDayOrPastMaxRecordsAreNotOnNow(string name, int maxRecords)
        {
            // The all-day event has only date fields, so it has no dateTime. In the other case
            // Earlier is listed ahead of Standup, the one that would be on now, and MaxRecords is
            // 1.
            var items = Run(name, name == "all-day"
                ? $"{{\"summary\":\"Holiday\",\"start\":{{\"date\":\"{Now:yyyy-MM-dd}\"}},\"end\":{{\"date\":\"{Now.AddDays(1):yyyy-MM-dd}\"}}}}"
                : Event("Earlier", -120, -60) + "," + Event("Standup", -30, 30), set: x => x.MaxRecords = maxRecords);

            Assert.Equal(false, items["Occupancy"].Value);
            Assert.Equal("INACTIVE", items["Event Summary"].Value);
            Assert.Equal(string.Empty, items["Next Event"].Value);
        }

        [Fact]
        public void LaterRunsFindThePointsKeepThemOnErrorAndClearThemWithNoEvents()
        {
            Run("later runs", Event("Standup", -30, 30));

            // The missing secret file makes this run fail to read the calendar. Run still sees no
            // prompt, and the points keep the Standup values of the run before.
            var items = Run("later runs", "", set: x => x.SecretFile = "missing.json");
            Assert.Equal(true, items["Occupancy"].Value);
            Assert.Equal("Standup", items["Event Summary"].Value);

            items = Run("later runs", "");
            // Three points after three runs shows that later runs reuse the existing items rather
            // than adding more.
            Assert.Equal(3, items.Count);
            Assert.Equal(false, items["Occupancy"].Value);
            Assert.Equal("INACTIVE", items["Event Summary"].Value);
            Assert.Equal(string.Empty, items["Next Event"].Value);
        }
    }
}
