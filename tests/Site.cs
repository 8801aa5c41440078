/*
 * Starts the example site as a child process for a test class, then drives its page over HTTP as a
 * browser would. Site picks two adjacent free loopback ports, runs example/start.sh from the
 * repository root, waits for the page to answer OK and kills the process on Dispose. Browser keeps
 * the last HTML it received and reads the grid, hidden fields and text inputs out of it with
 * regular expressions. It posts the WebForms form back with __EVENTTARGET and __EVENTARGUMENT
 * taken from a link, so every Click depends on the page returned by the one before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace GridViewNext.Tests
{
    // Serves the example site with its start command on a free loopback port for the tests.
    public class Site : IDisposable
    {
        readonly Process server;
        public readonly Uri Address;

        public Site()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output directory one parent at a time until it finds a
            // directory holding example/start.sh. That directory becomes the working directory for
            // the start command.
            while (!File.Exists(Path.Combine(root, "example", "start.sh")))
            {
                root = Path.GetDirectoryName(root);
            }
            int port = FreePortPair();
            Address = new Uri("http://127.0.0.1:" + port + "/");
            // bash is started directly, so server.Id is the process that Dispose signals.
            server = Process.Start(new ProcessStartInfo("bash", "example/start.sh " + port)
            {
                WorkingDirectory = root,
                UseShellExecute = false
            });
            using (HttpClient client = new HttpClient())
            {
                // Polls up to 240 times with half a second between tries, about two minutes in
                // all. A refused connection surfaces from .Result as an AggregateException and is
                // retried like a non-OK answer.
                for (int i = 0; i < 240; i++)
                {
                    try
                    {
                        if (client.GetAsync(Address).Result.StatusCode == HttpStatusCode.OK)
                        {
                            return;
                        }
                    }
                    catch (AggregateException)
                    {
                    }
                    Thread.Sleep(500);
                }
            }
            // The process is stopped here because a constructor that throws leaves no fixture
            // object for xUnit to dispose.
            Dispose();
            throw new TimeoutException("the example site did not answer at " + Address);
        }

        // The start command serves on PORT and PORT + 1, so both are to be free.
        static int FreePortPair()
        {
            while (true)
            {
                // Port 0 lets the system choose a free port. The first listener stays bound while
                // port + 1 is tried, so the pair is checked together; if port + 1 is taken, the
                // loop releases the first port and draws again.
                TcpListener first = new TcpListener(IPAddress.Loopback, 0);
                first.Start();
                int port = ((IPEndPoint)first.LocalEndpoint).Port;
                TcpListener second = new TcpListener(IPAddress.Loopback, port + 1);
                try
                {
                    second.Start();
                    second.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    first.Stop();
                }
            }
        }

        public void Dispose()
        {
            // SIGTERM lets the start command stop nginx and the FastCGI server with it.
            Process.Start("kill", server.Id.ToString()).WaitForExit();
            // Waits at most ten seconds for the script to exit and returns either way.
            server.WaitForExit(10000);
        }
    }

    // One visitor's view of the example page: posts back as a browser does, keeping the session cookie.
    public class Browser
    {
        /// <summary>
        /// Matches hidden inputs rendered with name, id and value in that order; group 1 is the
        /// name and group 2 the raw value.
        /// </summary>
        static readonly Regex Hidden = new Regex("<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"");
        /// <summary>
        /// Group 1 is the value, which is empty when the attribute is absent, as for a blank
        /// inserted row; group 2 is the input name.
        /// </summary>
        static readonly Regex TextInput = new Regex("<input type=\"text\" (?:value=\"([^\"]*)\" )?name=\"([^\"]+)\"");
        static readonly Regex Row = new Regex("<tr>(.*?)</tr>", RegexOptions.Singleline);
        static readonly Regex Cell = new Regex("<td>(.*?)</td>", RegexOptions.Singleline);
        /// <summary>
        /// Matches postback links whose quotes are encoded as &amp;#39;; the groups are the event
        /// target, the event argument and the link text.
        /// </summary>
        static readonly Regex Link = new Regex("__doPostBack\\(&#39;(.*?)&#39;,&#39;(.*?)&#39;\\)\">(\\w+)</a>");

        readonly HttpClient client;
        readonly Uri address;
        /// <summary>
        /// Values from Type waiting for the next Click, keyed by input name.
        /// </summary>
        readonly Dictionary<string, string> typed = new Dictionary<string, string>();
        /// <summary>
        /// The page last received; Type, Click and Grid all read it.
        /// </summary>
        string html;

        public Browser(Site site) : this(new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }), site.Address)
        {
        }

        Browser(HttpClient client, Uri address)
        {
            this.client = client;
            this.address = address;
            // A blocking GET of the page, which gives this view its own hidden form state.
            html = client.GetStringAsync(address).Result;
        }

        // Opens another view of the page in the same session.
        public Browser NewView()
        {
            // Shares the HttpClient and therefore its cookie container, which makes this a second
            // view in the same session.
            return new Browser(client, address);
        }

        // The grid's rows as "Name,City;..."; an open input shows as [value].
        public string Grid()
        {
            return string.Join(";", Rows().Select(row => string.Join(",", Cell.Matches(row).Cast<Match>().Take(2).Select(cell =>
            {
                Match input = TextInput.Match(cell.Groups[1].Value);
                // Values are HTML-decoded, so A&amp;B reads back as A&B; plain cell text is also
                // trimmed.
                return input.Success ? "[" + WebUtility.HtmlDecode(input.Groups[1].Value) + "]" : WebUtility.HtmlDecode(cell.Groups[1].Value).Trim();
            }))));
        }

        // Types into the open inputs in page order; null leaves one as it is.
        public void Type(params string[] values)
        {
            MatchCollection inputs = TextInput.Matches(html);
            // values[i] goes to the i-th text input of the current page, so two values fill the
            // name and then the city when one row is open.
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != null)
                {
                    typed[inputs[i].Groups[2].Value] = values[i];
                }
            }
        }

        // Clicks the link with this text in the grid row with this index.
        public void Click(string text, int row)
        {
            // Row indexes count data rows as Rows does; First throws if that row has no link with
            // this text.
            Match link = Link.Matches(Rows()[row]).Cast<Match>().First(l => l.Groups[3].Value == text);
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match m in Hidden.Matches(html))
            {
                form[m.Groups[1].Value] = m.Groups[2].Value;
            }
            foreach (Match m in TextInput.Matches(html))
            {
                // Decoded here because FormUrlEncodedContent encodes again; typed values then
                // override these.
                form[m.Groups[2].Value] = WebUtility.HtmlDecode(m.Groups[1].Value);
            }
            foreach (KeyValuePair<string, string> value in typed)
            {
                form[value.Key] = value.Value;
            }
            // Cleared so that typed values apply to one postback only.
            typed.Clear();
            form["__EVENTTARGET"] = link.Groups[1].Value;
            form["__EVENTARGUMENT"] = link.Groups[2].Value;
            HttpResponseMessage response = client.PostAsync(address, new FormUrlEncodedContent(form)).Result;
            // The body is read before the status check, so html already holds the response when a
            // failing status throws.
            html = response.Content.ReadAsStringAsync().Result;
            response.EnsureSuccessStatusCode();
        }

        List<string> Rows()
        {
            // Dropping rows without td cells means index 0 is the first data row.
            return Row.Matches(html).Cast<Match>().Select(m => m.Groups[1].Value).Where(row => row.Contains("<td>")).ToList();
        }
    }
}
