/*
 * Stand-in for the legacy Exchange web service: a small HTTPS server on this machine that answers
 * the calendar view (a SOAP FindItem request with a CalendarView, POST /EWS/Exchange.asmx) from a
 * data file, a JSON array of calendar items
 *   [ { "Id", "Subject", "Location", "IsAllDayEvent", "Start", "End", "RequiredAttendees": [ "<address>" ] } ]
 * Times are UTC. It lists the items that end after the start and begin before the end of the
 * requested range, by start, at most MaxEntriesReturned. A request without the user name and
 * password it was started with (basic authentication) is answered 401.
 *
 *   ExchangeWebService.exe <items.json> <user name> <password> <certificate.pfx> [port]
 *                          (the plug-in reads EXCHANGE_WEB_SERVICE_ADDRESS)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace ExchangeWebService
{
    public class ExchangeWebServiceServer : IDisposable
    {
        static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
        static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

        readonly TcpListener _listener;
        readonly string _dataFile;
        readonly string _authorization;
        readonly X509Certificate2 _certificate;

        public ExchangeWebServiceServer(string dataFile, string userName, string password, X509Certificate2 certificate, int port)
        {
            _dataFile = dataFile;
            _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            _certificate = certificate;
            _listener = new TcpListener(IPAddress.Loopback, port);
            Address = "https://127.0.0.1:" + port + "/EWS/Exchange.asmx";
        }

        public string Address { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(client));
            }
        }

        /// <summary>One request a connection: TLS, the request line and headers, the body, the answer.</summary>
        void Handle(TcpClient client)
        {
            using (client)
            using (var stream = new SslStream(client.GetStream()))
            {
                try
                {
                    stream.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    var lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var headers = lines.Skip(1).Where(l => l.Contains(":"))
                        .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
                    if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                    for (var read = 0; read < body.Length;)
                        read += stream.Read(body, read, body.Length - read);

                    var (status, extraHeader, answer) = Answer(lines[0].Split(' '), headers, Encoding.UTF8.GetString(body));
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    Write(stream, $"HTTP/1.1 {status}\r\n{extraHeader}Content-Type: text/xml; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                }
            }
        }

        (string, string, string) Answer(string[] requestLine, Dictionary<string, string> headers, string body)
        {
            if (requestLine[0] != "POST" || !requestLine[1].Equals("/EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase))
                return ("404 Not Found", "", "");
            if (!headers.TryGetValue("Authorization", out var authorization) || authorization != _authorization)
                return ("401 Unauthorized", "WWW-Authenticate: Basic realm=\"127.0.0.1\"\r\n", "");

            // Only a FindItem with a CalendarView is understood. Any other body throws here, and
            // the catch in Handle closes the connection with no answer, where Exchange answers
            // with a SOAP fault.
            var view = XDocument.Parse(body).Descendants(M + "FindItem").Single().Element(M + "CalendarView");
            var start = XmlConvert.ToDateTime((string)view.Attribute("StartDate"), XmlDateTimeSerializationMode.Utc);
            var end = XmlConvert.ToDateTime((string)view.Attribute("EndDate"), XmlDateTimeSerializationMode.Utc);
            var inView = JArray.Parse(File.ReadAllText(_dataFile))
                .Where(i => Time(i, "End") > start && Time(i, "Start") < end)
                .OrderBy(i => Time(i, "Start")).ToArray();
            var items = inView.Take((int?)view.Attribute("MaxEntriesReturned") ?? inView.Length).ToArray();

            // Every answer is a Success with NoError and one fixed set of item properties,
            // whatever item shape, folder or mailbox the request names. Exchange returns the
            // properties that the requested shape asks for.
            var answer = new XElement(S + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                new XElement(S + "Body",
                    new XElement(M + "FindItemResponse",
                        new XElement(M + "ResponseMessages",
                            new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                                new XElement(M + "ResponseCode", "NoError"),
                                new XElement(M + "RootFolder",
                                    new XAttribute("TotalItemsInView", inView.Length),
                                    new XAttribute("IncludesLastItemInRange", items.Length == inView.Length),
                                    new XElement(T + "Items", items.Select(CalendarItem))))))));
            return ("200 OK", "", answer.ToString(SaveOptions.DisableFormatting));
        }

        static XElement CalendarItem(JToken item) =>
            new XElement(T + "CalendarItem",
                new XElement(T + "ItemId", new XAttribute("Id", (string)item["Id"])),
                new XElement(T + "Subject", (string)item["Subject"]),
                new XElement(T + "Start", XmlConvert.ToString(Time(item, "Start"), XmlDateTimeSerializationMode.Utc)),
                new XElement(T + "End", XmlConvert.ToString(Time(item, "End"), XmlDateTimeSerializationMode.Utc)),
                new XElement(T + "IsAllDayEvent", (bool?)item["IsAllDayEvent"] ?? false),
                item["Location"] == null ? null : new XElement(T + "Location", (string)item["Location"]),
                item["RequiredAttendees"] == null ? null : new XElement(T + "RequiredAttendees",
                    item["RequiredAttendees"].Select(a => new XElement(T + "Attendee", new XElement(T + "Mailbox", new XElement(T + "EmailAddress", (string)a))))));

        static DateTime Time(JToken item, string name) =>
            DateTime.Parse((string)item[name], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                var b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("The request ended early.");
                head.Append((char)b);
            }
            return head.ToString();
        }

        static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => _listener.Stop();

        public static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: ExchangeWebService.exe <items.json> <user name> <password> <certificate.pfx> [port]");
                Environment.Exit(1);
            }
            var server = new ExchangeWebServiceServer(args[0], args[1], args[2], new X509Certificate2(args[3], ""), args.Length > 4 ? int.Parse(args[4]) : 8443);
            server.Start();
            Console.WriteLine("listening on " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
