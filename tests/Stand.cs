using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using HintsService;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleLix.Tests
{
    /// <summary>
    /// What the tests share: the server stand-in in this process, the agent's NetworkManager as
    /// Program takes it, stand-in devices and the agent's log.
    /// </summary>
    public static class Stand
    {
        public static readonly HintsServer Server = new HintsServer();

        static Stand()
        {
            Server.Start();
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Pellenix\userdata").SetValue("subDomain", "localhost");
        }

        public static NetworkManager NetMgr
        {
            get { return Logger.NetMgr; }
        }

        /// <summary>
        /// A new DEVICES_DIR holding the devices given as "printers/name=driver" or
        /// "scanners/id=name".
        /// </summary>
        public static string Devices(params string[] devices)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ixlelix-devices-" + Guid.NewGuid().ToString("N"));
            foreach (string device in devices)
            {
                string[] parts = device.Split('=');
                string folder = Path.Combine(dir, parts[0]);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, parts[0].StartsWith("printers/") ? "driver" : "name"), parts[1]);
            }
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("DEVICES_DIR", dir);
            return dir;
        }

        public static async Task<Location> NewLocation(string prefix)
        {
            string name = prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(await NetMgr.PostNewLocation(name));
            return await NetMgr.GetLocationDetails(name);
        }

        /// <summary>
        /// Runs the job while an agent's loop polls for the location, as Program runs it.
        /// </summary>
        public static async Task WithAgent(Location location, Func<Task> job)
        {
            var agent = new HardwareRequestManager(NetMgr, location.Name, "localhost");
            agent.StartInfiniteLoop();
            try
            {
                await job();
            }
            finally
            {
                agent.StopInfiniteLoop();
            }
        }

        /// <summary>
        /// The data of a server answer, read as the agent reads it.
        /// </summary>
        public static dynamic Data(string answer)
        {
            return new JavaScriptSerializer().Deserialize<dynamic>(answer)["data"];
        }

        /// <summary>
        /// The devices the server holds for a location, once there are at least count of them.
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> LocationDevices(Location location, int count)
        {
            List<Dictionary<string, object>> devices = null;
            await WaitUntil(async () =>
            {
                IEnumerable entries = Data(await NetMgr.GetLocationDeviceAsync(location.remoteId))["devices"];
                devices = entries.Cast<Dictionary<string, object>>().ToList();
                return devices.Count >= count;
            }, count + " devices at " + location.Name);
            return devices;
        }

        public static async Task Queue(Location location, string actionType, string payload)
        {
            using (var client = new HttpClient())
            {
                string body = "{\"actionType\":\"" + actionType + "\",\"payload\":{" + payload + "}}";
                var answer = await client.PostAsync(HintsServer.Address + "HintsService/v1.0/rest/hardware/activity/location/" + location.Name, new StringContent(body, Encoding.UTF8, "application/json"));
                Assert.True(answer.IsSuccessStatusCode);
            }
        }

        /// <summary>
        /// The body of the last request the server received on a path ending so.
        /// </summary>
        public static string Body(string pathEnd)
        {
            return Server.Received.Last(r => r[1].EndsWith(pathEnd))[2];
        }

        public static string LogPath
        {
            get { return Path.GetTempPath() + "\\pellenix-winlog" + DateTime.Now.ToString("yyyyMMdd") + "-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".txt"; }
        }

        public static long LogLength
        {
            get { return File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0; }
        }

        public static string LogSince(long offset)
        {
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public static Task WaitForLog(long offset, string text)
        {
            return WaitUntil(() => Task.FromResult(LogSince(offset).Contains(text)), "log line " + text);
        }

        /// <summary>
        /// Generous: the agent polls the server every four seconds at most.
        /// </summary>
        public static async Task WaitUntil(Func<Task<bool>> condition, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            while (!await condition())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Waited in vain for " + what);
                }
                await Task.Delay(200);
            }
        }
    }
}
