// Stand-in for the store server that the agent talks to: a console program on
// http://localhost:8080/ that keeps its state in memory. Its locations are seeded from its
// command line (HintsService.exe Front Back); every request is printed as one line and kept in
// Received, where tests read it. A request for an agent is queued by a POST of
// {"actionType":...,"payload":{...}} to HintsService/v1.0/rest/hardware/activity/location/<name>.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace HintsService
{
    public class HintsServer
    {
        public const string Address = "http://localhost:8080/";
        private const string Api = "/HintsService/v1.0/rest/";
        private const string NoActivity = "{\"resultCode\":\"FAIL\",\"resultReason\":\"HARDWARE_ACTIVITY_NOT_FOUND\",\"data\":null}";

        private readonly object state = new object();
        private readonly List<Dictionary<string, object>> locations = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> deviceTypes = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> devices = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> locationDevices = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, BlockingCollection<object>> activities = new Dictionary<string, BlockingCollection<object>>();
        private readonly Dictionary<string, DateTime> lastPolls = new Dictionary<string, DateTime>();
        private int nextId = 1;
        private HttpListener listener;

        private readonly List<string[]> received = new List<string[]>();

        /// <summary>
        /// A copy of every request received so far: method, path and body.
        /// </summary>
        public List<string[]> Received
        {
            get
            {
                lock (state)
                {
                    return new List<string[]>(received);
                }
            }
        }

        public static void Main(string[] args)
        {
            new HintsServer(args).Start();
            Console.WriteLine("HintsService listening on " + Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public HintsServer(params string[] locationNames)
        {
            foreach (string name in locationNames)
            {
                AddLocation(name);
            }
        }

        public void Start()
        {
            HttpListener started = new HttpListener();
            started.Prefixes.Add(Address);
            started.Start();
            listener = started;
            new Thread(() =>
            {
                while (started.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = started.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    new Thread(() => Handle(context)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // The agent's URLs may carry a double slash.
            string path = Regex.Replace(request.RawUrl.Split('?')[0], "/{2,}", "/");
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            bool multipart = (request.ContentType ?? "").StartsWith("multipart/form-data");
            string text = multipart ? SaveUpload(body, request.ContentType) : Encoding.UTF8.GetString(body);
            lock (state)
            {
                received.Add(new[] { request.HttpMethod, path, text });
            }
            Console.WriteLine(request.HttpMethod + " " + path + " " + text.Replace("\r", " ").Replace("\n", " "));

            int status = 200;
            string answer;
            try
            {
                answer = Route(request.HttpMethod, path, text, multipart);
                if (answer == null)
                {
                    status = 404;
                    answer = "{\"resultCode\":\"FAIL\",\"resultReason\":\"NOT_FOUND\",\"data\":null}";
                }
            }
            catch (Exception e)
            {
                // What the routes throw comes from a body they cannot read.
                status = 400;
                answer = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "resultCode", "FAIL" }, { "resultReason", e.Message }, { "data", null } });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client has gone.
            }
        }

        /// <summary>
        /// Returns the answer, or null for an unknown route. A body that is not valid JSON throws.
        /// </summary>
        private string Route(string method, string path, string text, bool multipart)
        {
            if (path == "/portalDispensary/images/csscheckbox.png" && method == "GET")
            {
                return "";
            }
            if (path == "/portalDispensary/php/log_js_error.php" && method == "POST")
            {
                return Success(null);
            }
            if (!path.StartsWith(Api))
            {
                return null;
            }
            string route = method + " " + path.Substring(Api.Length);
            Dictionary<string, object> json = null;
            if ((method == "POST" || method == "PUT") && !multipart)
            {
                json = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
            }
            Match match;
            BlockingCollection<object> poll = null;
            lock (state)
            {
                switch (route)
                {
                    case "GET util/location/restaurant/1/get":
                        return Success(locations);
                    case "POST util/location/create":
                        return Success(AddLocation((string)json["name"]));
                    case "GET util/restaurant/1/device/type/list":
                        return Success(deviceTypes);
                    case "POST util/device/type/create":
                        return Success(Add(deviceTypes, new Dictionary<string, object>
                        {
                            { "typeName", json["typeName"] }, { "description", json["description"] }, { "currentFlag", 1 }
                        }));
                    case "GET util/restaurant/1/device/list":
                        return Success(devices);
                    case "POST util/device/create":
                        var device = Add(devices, new Dictionary<string, object>
                        {
                            { "ip", json["ip"] }, { "name", json["name"] }, { "typeId", json["typeId"] }, { "machine", json["machine"] }
                        });
                        return Success(new Dictionary<string, object> { { "id", device["id"] } });
                    case "PUT util/device/update":
                        var existing = devices.FirstOrDefault(d => (string)d["id"] == (string)json["id"]);
                        if (existing == null)
                        {
                            return null;
                        }
                        foreach (string field in new[] { "ip", "name", "typeId" })
                        {
                            if (json.ContainsKey(field))
                            {
                                existing[field] = json[field];
                            }
                        }
                        return Success(existing);
                    case "POST util/device/location/save":
                        return Success(SaveDeviceLocation(json));
                    case "POST util/device/detail/create":
                    case "POST config/save":
                    case "POST config/update":
                    case "PUT customer/signup/restaurant/1/withdriverlicense/basic":
                    case "POST file/restaurant/1/image/upload/general":
                        return Success(null);
                }
                if ((match = Regex.Match(route, "^GET util/location/([^/]+)/device$")).Success)
                {
                    string locationId = Uri.UnescapeDataString(match.Groups[1].Value);
                    var entries = locationDevices.Where(e => (string)e["locationId"] == locationId).Select(e => new Dictionary<string, object>
                    {
                        { "id", e["deviceId"] }, { "ip", e["ip"] }, { "typeId", e["typeId"] }, { "isPrimary", e["isPrimary"] }, { "deviceRole", e["deviceRole"] }
                    });
                    return Success(new Dictionary<string, object> { { "devices", entries.ToList() } });
                }
                if ((match = Regex.Match(route, "^POST customer/[^/]+/addimage/PROFILE$")).Success)
                {
                    return Success(null);
                }
                if ((match = Regex.Match(route, "^GET hardware/activity/isactive/location/([^/]+)$")).Success)
                {
                    DateTime lastPoll;
                    return Success(lastPolls.TryGetValue(Uri.UnescapeDataString(match.Groups[1].Value), out lastPoll) && DateTime.UtcNow - lastPoll < TimeSpan.FromSeconds(10));
                }
                if ((match = Regex.Match(route, "^(GET|POST) hardware/activity/location/([^/]+)$")).Success)
                {
                    string locationName = Uri.UnescapeDataString(match.Groups[2].Value);
                    if (!activities.ContainsKey(locationName))
                    {
                        activities[locationName] = new BlockingCollection<object>();
                    }
                    if (method == "POST")
                    {
                        activities[locationName].Add(json);
                        return Success(null);
                    }
                    lastPolls[locationName] = DateTime.UtcNow;
                    poll = activities[locationName];
                }
            }
            if (poll != null)
            {
                // The long poll waits outside the lock, so that a request can be queued meanwhile.
                object activity;
                if (poll.TryTake(out activity, TimeSpan.FromSeconds(4)))
                {
                    return Success(activity);
                }
                return NoActivity;
            }
            return null;
        }

        private Dictionary<string, object> AddLocation(string name)
        {
            return Add(locations, new Dictionary<string, object> { { "name", name }, { "currentFlag", 1 } });
        }

        private Dictionary<string, object> Add(List<Dictionary<string, object>> table, Dictionary<string, object> row)
        {
            row["id"] = (nextId++).ToString();
            table.Add(row);
            return row;
        }

        /// <summary>
        /// The first device of a type saved at a location becomes its primary.
        /// </summary>
        private Dictionary<string, object> SaveDeviceLocation(Dictionary<string, object> json)
        {
            var device = devices.FirstOrDefault(d => (string)d["id"] == (string)json["deviceId"]);
            if (device == null)
            {
                throw new ArgumentException("Unknown device");
            }
            string locationId = (string)json["locationId"];
            bool hasPrimary = locationDevices.Any(e => (string)e["locationId"] == locationId && (string)e["typeId"] == (string)device["typeId"] && (int)e["isPrimary"] == 1);
            var entry = new Dictionary<string, object>
            {
                { "deviceId", device["id"] }, { "ip", device["ip"] }, { "typeId", device["typeId"] }, { "locationId", locationId },
                { "deviceRole", json.ContainsKey("deviceRole") ? json["deviceRole"] : null },
                { "isPrimary", hasPrimary && Convert.ToInt32(json["isPrimary"]) == 0 ? 0 : 1 }
            };
            locationDevices.Add(entry);
            return entry;
        }

        /// <summary>
        /// Saves the file part of a multipart upload under uploads/. Returns the parts as
        /// name=value pairs, the file part's value being where it was saved.
        /// </summary>
        private string SaveUpload(byte[] body, string contentType)
        {
            Encoding bytesAsText = Encoding.GetEncoding("ISO-8859-1");
            string boundary = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            var parts = new List<string>();
            foreach (string part in bytesAsText.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                Match name = Regex.Match(part.Substring(0, Math.Max(headerEnd, 0)), "name=\"?([^\";\\r\\n]+)\"?(;\\s*filename=\"?([^\";\\r\\n]+))?");
                if (headerEnd < 0 || !name.Success)
                {
                    continue;
                }
                // The part's content ends with the CRLF before the next boundary.
                string content = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                if (name.Groups[3].Success)
                {
                    Directory.CreateDirectory("uploads");
                    lock (state)
                    {
                        string saved = Path.Combine("uploads", (nextId++) + "-" + Path.GetFileName(name.Groups[3].Value));
                        File.WriteAllBytes(saved, bytesAsText.GetBytes(content));
                        content = saved;
                    }
                }
                parts.Add(name.Groups[1].Value + "=" + Encoding.UTF8.GetString(bytesAsText.GetBytes(content)));
            }
            return string.Join("&", parts);
        }

        private static string Success(object data)
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "resultCode", "SUCCESS" }, { "data", data } });
        }
    }
}
