/*
 * Stand-in for the Office 365 calendar service: a small HTTP server on this machine that answers
 * the calendar-view request (GET /api/v2.0/Me/calendarView?startDateTime=..&endDateTime=..) from a
 * data file, a JSON array of events in the service's own form
 *   [ { "Id", "Subject", "IsAllDay", "Start": { "DateTime" }, "End": { "DateTime" },
 *       "Organizer": { "EmailAddress": { "Address" } }, "Attendees": [ { "Type", "EmailAddress" } ] } ]
 * Times are UTC. It lists the events that end after the start and begin before the end of the
 * requested range, by start time, with the Id and only the fields that $select names (all without
 * it). A request without a bearer token is answered 401.
 *
 *   Office365Server.exe <events.json> [port]      (the plug-in reads OFFICE365_API_ADDRESS)
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Office365Server
{
    public class Office365CalendarServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _dataFile;

        public Office365CalendarServer(string dataFile, int port)
        {
            _dataFile = dataFile;
            Address = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Address + "/");
        }

        public string Address { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        (int, string) Answer(HttpListenerRequest request)
        {
            if (!request.Url.AbsolutePath.Equals("/api/v2.0/Me/calendarView", StringComparison.OrdinalIgnoreCase))
                return (404, Error("ResourceNotFound", "No such resource."));
            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || authorization.Trim() == "Bearer")
                return (401, Error("InvalidAuthenticationToken", "Access token is empty."));
            if (!DateTime.TryParse(request.QueryString["startDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var start)
                || !DateTime.TryParse(request.QueryString["endDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var end))
                return (400, Error("ErrorInvalidParameter", "startDateTime and endDateTime are required."));

            var selected = request.QueryString["$select"]?.Split(',').Concat(new[] { "Id" });
            var events = JArray.Parse(File.ReadAllText(_dataFile))
                .Where(e => Time(e, "End") > start && Time(e, "Start") < end)
                .OrderBy(e => Time(e, "Start"))
                .Select(e => selected == null ? e : new JObject(((JObject)e).Properties().Where(p => selected.Contains(p.Name))));
            return (200, new JObject { ["value"] = new JArray(events) }.ToString());
        }

        static DateTime Time(JToken e, string name) =>
            DateTime.Parse((string)e[name]["DateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        static string Error(string code, string message) =>
            new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }.ToString();

        public void Dispose() => _listener.Close();

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Office365Server.exe <events.json> [port]");
                Environment.Exit(1);
            }
            var server = new Office365CalendarServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8365);
            server.Start();
            Console.WriteLine("listening on " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
