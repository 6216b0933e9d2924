using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The tests share one running site and its store: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mailias.Tests
{
    /// <summary>Reaches the site started by `bash run.sh start` as its users do: HTTP on 8080, SMTP on 8025.</summary>
    public static class Site
    {
        public static readonly HttpClient Web = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri("http://127.0.0.1:8080/")
        };

        public static string Get(string path)
        {
            return Web.GetStringAsync(path).Result;
        }

        public static int MessageCount()
        {
            return int.Parse(Regex.Match(Get("/"), @"Messages: (\d+)").Groups[1].Value);
        }

        public static string NewName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>Sends one mail through a whole SMTP conversation and waits until the site lists it.</summary>
        public static string Deliver(string rcptTo, string subject, string body = "Hello")
        {
            using (var smtp = new SmtpConversation())
            {
                smtp.Say("HELO tests");
                smtp.Say("MAIL FROM:<tests@example.com>");
                smtp.Say("RCPT TO:" + rcptTo);
                smtp.Say("DATA");
                Assert.StartsWith("250", smtp.Say("Subject: " + subject + "\r\n\r\n" + body + "\r\n."));
                smtp.Say("QUIT");
            }
            string id = null;
            WaitFor(() => (id = IdOf(subject)) != null);
            return id;
        }

        /// <summary>The id of the newest listed message with this subject, or null.</summary>
        public static string IdOf(string subject)
        {
            var match = Regex.Match(Get("/Messages"), "<td>" + subject + @"</td>[\s\S]*?/Messages/Body/([^""]+)""");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>Whether the message list has a row to this recipient with this subject.</summary>
        public static bool Lists(string to, string subject)
        {
            return Regex.IsMatch(Get("/Messages"), "<td>" + to + @"</td>\s*<td>" + subject + "</td>");
        }

        public static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out waiting for the site");
                Thread.Sleep(200);
            }
        }
    }

    public sealed class SmtpConversation : IDisposable
    {
        private readonly TcpClient _client = new TcpClient("127.0.0.1", 8025);
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public SmtpConversation()
        {
            _client.ReceiveTimeout = 10000;
            _reader = new StreamReader(_client.GetStream());
            _writer = new StreamWriter(_client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
            Greeting = _reader.ReadLine();
        }

        public string Greeting { get; }

        public string Say(string line)
        {
            _writer.WriteLine(line);
            return _reader.ReadLine();
        }

        public bool Closed()
        {
            return _reader.ReadLine() == null;
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
