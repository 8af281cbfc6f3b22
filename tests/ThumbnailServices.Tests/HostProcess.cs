/*
 * Runs FarmHost.exe under mono as a child process with its own port, a fresh hive folder and the
 * given content folder, collecting standard output line by line into one buffer under a lock. The
 * constructor blocks until the host prints "Farm ready". Command and WaitFor read only the output
 * added after a given offset. Get and Post are static HTTP helpers that never follow redirects.
 * Both hand the last Location header to the caller through a thread-static field, which Read sets
 * on every response. Dispose asks the host to quit, kills it after ten seconds, and deletes the
 * hive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace ThumbnailServices.Tests
{
    /// <summary>
    /// The host example started as the README starts it, on its own port and hive, with the
    /// test typing its commands and using its pages as a browser would.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        /// <summary>
        /// Grows for the whole life of the process. Readers keep offsets into it, and every access
        /// takes lock(m_output) because lines arrive on another thread.
        /// </summary>
        readonly Process m_process;
        readonly StringBuilder m_output = new StringBuilder();

        public HostProcess(int port, string contentFolder)
        {
            // A new hive per process, so hosts never share farm state and Dispose can delete it
            // whole.
            Hive = Path.Combine(Path.GetTempPath(), "farmhost-" + Guid.NewGuid().ToString("N"));
            Port = port;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FarmHost.exe");
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" Port={1} SharePointHive={2} ContentFolder={3}", exe, port, Hive, contentFolder))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            // Makes mono resolve file paths case-insensitively and accept backslash separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            m_process = Process.Start(info);
            // The handler is attached before asynchronous reading begins. The final null Data at
            // end of stream adds only an empty line.
            m_process.OutputDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
            m_process.BeginOutputReadLine();
            WaitFor("Farm ready");
        }

        public string Hive { get; private set; }

        public int Port { get; private set; }

        public string AdminUrl { get { return string.Format("http://127.0.0.1:{0}", Port + 1); } }

        /// <summary>Types a command and returns what the host printed for it.</summary>
        public string Command(string line)
        {
            // The offset is taken before writing, so output left over from earlier commands is not
            // mistaken for this command's.
            int start;
            lock (m_output)
                start = m_output.Length;
            m_process.StandardInput.WriteLine(line);
            // "help" is sent after the command, and the appearance of its listing marks the
            // command's output as complete. The text from "Commands:" on is then cut off.
            m_process.StandardInput.WriteLine("help");
            string output = WaitFor("help | quit", start);
            return output.Substring(0, output.IndexOf("Commands:", StringComparison.Ordinal));
        }

        string WaitFor(string text, int start = 0)
        {
            // 600 polls of 100 ms give about one minute before timing out with everything printed
            // so far.
            for (int i = 0; i < 600; i++)
            {
                lock (m_output)
                {
                    string output = m_output.ToString(start, m_output.Length - start);
                    if (output.Contains(text))
                        return output;
                }
                System.Threading.Thread.Sleep(100);
            }
            throw new TimeoutException("The host did not print " + text + ": " + m_output);
        }

        public static string Get(string url, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed so callers can assert the 302 status and its Location.
            request.AllowAutoRedirect = false;
            return Read(request, out status);
        }

        /// <summary>
        /// Posts a page's form back as a browser would: its hidden fields and filled inputs, with
        /// the given fields (names ending so) changed, an empty value for the button pressed.
        /// </summary>
        public static string Post(string url, IDictionary<string, string> changes, out HttpStatusCode status, out string location)
        {
            HttpStatusCode getStatus;
            // Fetches the page first to collect its current inputs, so each Post makes two
            // requests.
            string page = Get(url, out getStatus);
            var form = new Dictionary<string, string>();
            // Attributes are read only in name="value" form. Inputs without a name, submit
            // buttons, and unchecked checkboxes or radios are skipped. A checked box with no value
            // sends "on", and a later input with the same name overwrites an earlier one.
            foreach (Match input in Regex.Matches(page, "<input([^>]*)>"))
            {
                var attributes = new Dictionary<string, string>();
                foreach (Match a in Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\""))
                    attributes[a.Groups[1].Value] = HttpUtility.HtmlDecode(a.Groups[2].Value);
                string type = attributes.ContainsKey("type") ? attributes["type"] : "text";
                if (!attributes.ContainsKey("name") || type == "submit" || ((type == "checkbox" || type == "radio") && !attributes.ContainsKey("checked")))
                    continue;
                form[attributes["name"]] = attributes.ContainsKey("value") ? attributes["value"] : "on";
            }
            // Textarea text is decoded and stripped of leading line breaks, since the markup
            // usually puts one right after the opening tag.
            foreach (Match area in Regex.Matches(page, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                form[area.Groups[1].Value] = HttpUtility.HtmlDecode(area.Groups[2].Value).TrimStart('\r', '\n');
            // A null value removes the field, and any other value replaces it or adds it if the
            // page had no such input.
            foreach (var change in changes)
            {
                if (change.Value == null)
                    form.Remove(change.Key);
                else
                    form[change.Key] = change.Value;
            }
            var body = new StringBuilder();
            foreach (var field in form)
                body.AppendFormat("{0}{1}={2}", body.Length > 0 ? "&" : "", HttpUtility.UrlEncode(field.Key), HttpUtility.UrlEncode(field.Value));

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            string result = Read(request, out status);
            location = Location;
            return result;
        }

        /// <summary>
        /// Set by Read on every response, so it holds the Location of the latest request made on
        /// this thread, or null when there was none.
        /// </summary>
        [ThreadStatic]
        static string Location;

        static string Read(HttpWebRequest request, out HttpStatusCode status)
        {
            // Error statuses such as 500 come back as a WebException carrying the response; it is
            // read like any other so the status can be asserted. Failures with no response, such
            // as a refused connection, propagate.
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                status = response.StatusCode;
                Location = response.Headers["Location"];
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            try
            {
                // Errors while stopping or deleting are swallowed so disposal never throws.
                m_process.StandardInput.WriteLine("quit");
                if (!m_process.WaitForExit(10000))
                    m_process.Kill();
            }
            catch (Exception)
            {
            }
            try
            {
                Directory.Delete(Hive, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
