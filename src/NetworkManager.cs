/*
 * Talks to a remote HTTP service by picking a base address at runtime and building every request
 * URL from it. GetPreferredUri probes a local host first and a cloud host second, then caches
 * which one answered in preferredUri. Failed responses in PostString, PutString, PostFullImageData
 * and GetResponse reset that cache, so the next PreferredUri read probes both hosts again. Public
 * methods assemble JSON bodies by hand, send them through PostString, PutString or
 * SendHttpRequestMessageAsync, and return a success flag or the raw response text. Location
 * lookups chain GetLocationDetails, GetAllLocations, GetLocationsListAsync and
 * SendHttpRequestMessageAsync, then read a "resultCode"/"data" JSON envelope.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using IxleLix.Objects;

namespace IxleLix
{
    public class NetworkManager
    {
        /// <summary>
        /// Sent as the "version" query value on every activity request made by
        /// GetRequestFromServerAsync.
        /// </summary>
        public const string PELLENIX_VERSION = "1.17.0.2";
        /// <summary>
        /// Path fetched by CheckConnectionTo after a base address. Only a 200 or 302 reply to it
        /// counts as the host being reachable.
        /// </summary>
        private const string HEALTH_CHECK_API_QUICK = "/portalDispensary/images/csscheckbox.png";
        private const string HEALTH_CHECK_API_FULL = "/portalDispensary/images/csscheckbox.png";
        /// <summary>
        /// Optional sink for status messages. SendStatusUpdate forwards to it only when it has been
        /// assigned.
        /// </summary>
        public StatusContentController StatusContentController { get; set; }

        /// <summary>
        /// Base addresses ending in "/" and filled in by the constructor. Both stay null for an
        /// empty subdomain, so every probe of them fails and the manager reports Offline.
        /// </summary>
        private string cloudUri;
        private string localUri;
        private string Subdomain;
        /// <summary>
        /// Relative API root placed between the chosen base and each endpoint, giving URLs such as
        /// {base}HintsService/v1.0/rest/config/save.
        /// </summary>
        private const string HINTS_API = "HintsService/v1.0/rest/";
        /// <summary>
        /// Cached probe result that GetPreferredUri and GetNetworkStatus share. NONE or Offline
        /// means the next read probes again; LocalAvailable selects localUri and CloudOnly selects
        /// cloudUri.
        /// </summary>
        private NetworkStatusType preferredUri = NetworkStatusType.NONE;

        /// <summary>
        /// Each read does blocking HTTP probes, each with a 3 second timeout, rather than returning
        /// a stored value.
        /// </summary>
        public NetworkStatusType NetworkStatus
        {
            get => GetNetworkStatus();
        }

        /// <summary>
        /// Each read may probe when nothing is cached. It is null when neither host answers, and
        /// then URLs built from it start with the relative API root, so new Uri(...) throws
        /// UriFormatException.
        /// </summary>
        public string PreferredUri
        {
            get => GetPreferredUri();
        }

        /// <summary>
        /// subdomain must not be null, because ToLower is called on it before any other check.
        /// "localhost", in any letter case, points both bases at the same local development server.
        /// </summary>
        public NetworkManager(string subdomain)
        {
            Subdomain = subdomain;
            if (subdomain.ToLower() == "localhost")
            {
                this.cloudUri = "http://localhost:8080/";
                this.localUri = "http://localhost:8080/";
            }
            else if (!string.IsNullOrEmpty(subdomain))
            {
                this.cloudUri = $"https://{subdomain}.pellenix.example/";
                this.localUri = $"https://{subdomain}.local.pellenix.example/";
            }
        }

        /// <summary>
        /// Makes the next PreferredUri read probe the servers again.
        /// </summary>
        private void resetPreferredUri()
        {
            // NONE and Offline are treated alike by GetPreferredUri, so either value forces a
            // fresh probe.
            this.preferredUri = NetworkStatusType.NONE;
        }

        /// <summary>
        /// Loads the whole location list and returns the first entry whose Name equals locationName
        /// exactly, with case counting. Returns null when nothing matches, including when the list
        /// came back empty because the fetch failed.
        /// </summary>
        public async Task<Location> GetLocationDetails(string locationName)
        {
            List<Location> allLocations = await this.GetAllLocations();


            foreach (Location location in allLocations)
            {
                if (location.Name == locationName)
                {
                    return location;
                }
            }

            return null;
        }

        /// <summary>
        /// Forwards to the status controller when one is attached, and writes the log line in every
        /// case.
        /// </summary>
        public async void SendStatusUpdate(StatusLevel status, string message)
        {
            if (this.StatusContentController != null)
            {
                this.StatusContentController.StatusUpdate(status, message);
            }
            Logger.info($"NetowrkManager.SendStatusUpdate Status: {status} message: {message}");
        }


        /// <summary>
        /// Expects a body shaped like
        /// {"resultCode":"SUCCESS","data":[{"id":..,"name":..,"currentFlag":..}]}. Any other
        /// resultCode yields an empty list. UriFormatException, which is what an unresolved base
        /// address produces, is passed up to the caller. Every other failure is logged and the list
        /// built so far is returned.
        /// </summary>
        public async Task<List<Location>> GetAllLocations()
        {
            var locations = new List<Location>();

            try
            {
                var locationsString = await this.GetLocationsListAsync();
                var ser = new JavaScriptSerializer();
                dynamic jsonRpc = ser.Deserialize<dynamic>(locationsString);

                // A dynamic comparison, so rc must hold a string for the SUCCESS check to bind. A
                // missing key or a wrong type throws into the outer catch.
                dynamic rc = jsonRpc["resultCode"];

                if (rc == "SUCCESS")
                {
                    dynamic data = jsonRpc["data"];
                    foreach (var item in data)
                    {
                        // Each item has its own try, so one malformed entry is logged and skipped
                        // while the rest are still collected.
                        try
                        {
                            var id = item["id"];
                            var name = item["name"];
                            var currentFlag = item["currentFlag"];
                            // Entries with a missing or empty name are dropped silently. A
                            // non-string name fails binding at runtime and lands in the catch
                            // below.
                            if (!String.IsNullOrEmpty(name))
                            {
                                // id and currentFlag are converted to the property types at
                                // runtime. A type mismatch throws here and skips only this item.
                                locations.Add(new Location()
                                {
                                    remoteId = id,
                                    Name = name,
                                    Flag = currentFlag
                                });
                                Logger.debug("NetworkManager.GetAllLocations  Location:" + name + " Remote ID:" + id + " Current Flag:" + currentFlag);
                            }
                        }
                        catch (UriFormatException e)
                        {
                            // Lets the URI failure from an unavailable base reach the caller
                            // instead of being logged like the per-item errors.
                            throw e;
                        }
                        catch (Exception e)
                        {
                            Logger.warn("NetworkManager:  GetAllLocations error " + e.ToString());
                        }
                    }
                }
            }
            catch (UriFormatException e)
            {
                throw e;
            }
            catch (Exception e2)
            {
                Logger.warn("NetworkManager:  GetAllLocations error2  " + e2.ToString());
            }
            return locations;
        }

        /// <summary>
        /// Encodes the file bytes exactly as stored, whatever their format.
        /// </summary>
        public static string ConvertToBase64(string filepath)
        {
            byte[] bytes = File.ReadAllBytes(filepath);
            return NetworkManager.ConvertToBase64(bytes);
        }

        /// <summary>
        /// Re-encodes the image as JPEG before converting, so the result differs from the source
        /// file bytes even when the source was already a JPEG.
        /// </summary>
        public static string ConvertToBase64(System.Drawing.Image img)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return NetworkManager.ConvertToBase64(ms.ToArray());
            }
        }

        public static string ConvertToBase64(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Returns a quoted, escaped JSON string literal. For example, a"b becomes "a\"b", and null
        /// becomes "" (two quote characters). The hand-built bodies below can embed text safely
        /// only because they pass it through this method.
        /// </summary>
        private static string JsonString(string value)
        {
            return new JavaScriptSerializer().Serialize(value ?? string.Empty);
        }
        #region PELLENIX_methods
        /// <summary>
        /// Writes a field only when it is set: restaurantId when above zero, the strings when
        /// non-empty, and currentFlag when zero or more, so -1 leaves it out. For example,
        /// restaurantId 5, code TAX and currentFlag -1 produce {"restaurantId":5,"code":"TAX"}.
        /// </summary>
        public async Task<bool> SaveConfig(long restaurantId, string category, string code, string value, string description, int currentFlag, string subdomain)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{");
            if (restaurantId > 0)
            {
                sb.Append("\"restaurantId\":");
                sb.Append(restaurantId);
            }
            if (!String.IsNullOrEmpty(category))
            {
                sb.Append(",\"category\":");
                sb.Append(JsonString(category));
            }
            if (!String.IsNullOrEmpty(code))
            {
                sb.Append(",\"code\":");
                sb.Append(JsonString(code));
            }
            if (!String.IsNullOrEmpty(value))
            {
                sb.Append(",\"value\":");
                sb.Append(JsonString(value));
            }
            if (!String.IsNullOrEmpty(description))
            {
                sb.Append(",\"description\":");
                sb.Append(JsonString(description));
            }
            if (currentFlag >= 0)
            {
                sb.Append(",\"currentFlag\":");
                sb.Append(currentFlag);
            }
            sb.Append("}");
            // Returns true only for a 2xx reply. On failure, PostString clears the cached base.
            return await PostString(sb.ToString(), new Uri($"{this.PreferredUri}{HINTS_API}config/save"));
        }

        /// <summary>
        /// Same field rules as SaveConfig, with the record id placed first. For example, id 12,
        /// restaurantId 5, value "on" and currentFlag 1 produce
        /// {"id":12,"restaurantId":5,"value":"on","currentFlag":1}.
        /// </summary>
        public async Task<bool> UpdateConfig(long id, long restaurantId, string category, string code, string value, string description, int currentFlag, string subdomain)
         {
            StringBuilder sb = new StringBuilder();

            sb.Append("{");
            if (id > 0)
            {
                sb.Append("\"id\":");
                sb.Append(id);
            }
            if (restaurantId > 0)
            {
                sb.Append(",\"restaurantId\":");
                sb.Append(restaurantId);
            }
            if (!String.IsNullOrEmpty(category))
            {
                sb.Append(",\"category\":");
                sb.Append(JsonString(category));
            }
            if (!String.IsNullOrEmpty(code))
            {
                sb.Append(",\"code\":");
                sb.Append(JsonString(code));
            }
            if (!String.IsNullOrEmpty(value))
            {
                sb.Append(",\"value\":");
                sb.Append(JsonString(value));
            }
            if (!String.IsNullOrEmpty(description))
            {
                sb.Append(",\"description\":");
                sb.Append(JsonString(description));
            }
            if (currentFlag >= 0)
            {
                sb.Append(",\"currentFlag\":");
                sb.Append(currentFlag);
            }

            sb.Append("}");
            return await PostString(sb.ToString(), new Uri($"{this.PreferredUri}{HINTS_API}config/update"));
        }


        /// <summary>
        /// Returns the body text for a 2xx reply. Any other status returns null and clears the
        /// cached base, so the next URL is built after a fresh probe.
        /// </summary>
        private async Task<string> GetResponse(Uri requestUri)
        {
            HttpClient client = new HttpClient();
            HttpResponseMessage response = await client.GetAsync(requestUri);

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            else
            {
                this.resetPreferredUri();
                return null;
            }
        }


        // returns whether the data would be sent successfully
        public async Task<bool> PostSnapshellData(string customerId, string detailName, string fullImageFilename, string fullImagePath, string croppedImage, string textData, string fullImageDescription = null)
        {
            // Runs up to three independent uploads in order. The result is true only when all
            // three were attempted and succeeded, so a call missing any one part always returns
            // false even if the others went through.
            bool croppedImageSuccess = false;
            bool fullImageSuccess = false;
            bool fullTextSuccess = false;

            if (!String.IsNullOrEmpty(croppedImage))
            {
                // Runs only when croppedImage is non-empty.
                croppedImageSuccess = await PostCroppedImage(croppedImage, customerId);
            }

            // The full image is sent only when the detail name, file name and path are all given.
            // Image loading errors inside PostFullImageData are not caught here.
            if (!String.IsNullOrEmpty(detailName) && !String.IsNullOrEmpty(fullImageFilename) && !String.IsNullOrEmpty(fullImagePath))
            {
                fullImageSuccess = await PostFullImageData(customerId, fullImagePath, fullImageFilename, detailName, null, null);
            }

            if (!String.IsNullOrEmpty(textData))
            {
                // textData is a list of JSON members without braces, and it is wrapped in braces
                // here. Backslashes are doubled first, so a raw C:\a is sent as C:\\a and the
                // server reads back a single backslash.
                fullTextSuccess = await PutString("{" + textData.Replace("\\", "\\\\") + "}", new Uri(this.PreferredUri + HINTS_API + "customer/signup/restaurant/1/withdriverlicense/basic"));
            }

            if (croppedImageSuccess && fullImageSuccess && fullTextSuccess)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// A null image returns false without a request. customerId goes into the path unescaped,
        /// and the image text is sent as {"imageData":"..."}.
        /// </summary>
        private async Task<bool> PostCroppedImage(string croppedImage, string customerId)
        {
            if (croppedImage == null)
            {
                return false;
            }
            return await PostString("{\"imageData\":" + JsonString(croppedImage) + "}", new Uri(this.PreferredUri + HINTS_API + "customer/" + customerId + "/addimage/PROFILE"));
        }


        /// <summary>
        /// requestId is inserted without quotes, so it must already be a JSON token such as a
        /// number. Status is the text form of the bool: for example, "42" and true give
        /// {"id":42,"Status":"True"}.
        /// </summary>
        public async Task<bool> PostPrinterData(string requestId, bool status)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            if (!string.IsNullOrEmpty(requestId))
            {
                sb.Append("\"id\":");
                sb.Append(requestId);
            }
            sb.Append(",\"Status\":");
            sb.Append(JsonString(status.ToString()));
            sb.Append("}");

            return await PostString(sb.ToString(), null);
        }


        /// <summary>
        /// Loads the image from disk, re-encodes it as JPEG and sends it as a multipart form.
        /// customerId becomes the "typeId" field, and detailName is sent under both "detailName"
        /// and "fileDescription". A non-2xx reply logs, clears the cached base and returns false.
        /// </summary>
        public async Task<bool> PostFullImageData(string customerId, string filePath, string filename, string detailName, string fileDescription = null, string uploadType = null)
        {
            Logger.debug("NetworkManager.PostFullImageData START customerId:" + customerId + " detailName: " + detailName + " fileDescription: " + fileDescription + " uploadType: " + uploadType);
            // Throws for a missing or unreadable image file. The exception is not caught and
            // reaches the caller.
            Image image = Image.FromFile(filePath);
            MemoryStream ms = new MemoryStream();
            image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            // Image.FromFile keeps the file open until disposal, so disposing here releases the
            // file before the upload starts.
            image.Dispose();
            byte[] byteArrayIn = ms.ToArray();
            var form = new MultipartFormDataContent();

            if (!String.IsNullOrEmpty(uploadType))
            {
                form.Add(new StringContent(uploadType), "uploadType");
            }

            if (!String.IsNullOrEmpty(customerId))
            {
                form.Add(new StringContent(customerId), "typeId");
            }

            if (!String.IsNullOrEmpty(detailName))
            {
                form.Add(new StringContent(detailName), "detailName");
                form.Add(new StringContent(detailName), "fileDescription");
            }

            if (byteArrayIn != null)
            {
                form.Add(new ByteArrayContent(byteArrayIn, 0, byteArrayIn.Length), "file", filename);
            }

            HttpClient httpClient = new HttpClient();
            // Sends the body right away instead of first waiting for a 100-Continue reply from the
            // server.
            httpClient.DefaultRequestHeaders.ExpectContinue = false;
            // Buffers the whole form into memory before the post.
            await form.ReadAsByteArrayAsync();
            HttpResponseMessage response = await httpClient.PostAsync(this.PreferredUri + HINTS_API + "file/restaurant/1/image/upload/general", form);

            if (response.IsSuccessStatusCode)
            {     
                Logger.debug("NetworkManager.PostFullImageData FINISH SUCCESS customerId:" + customerId + " detailName: " + detailName + " fileDescription: " + fileDescription + " uploadType: " + uploadType);
                return true;
            }
            Logger.debug("NetworkManager.PostFullImageData FINISH FAIL customerId:" + customerId + " detailName: " + detailName + " fileDescription: " + fileDescription + " uploadType: " + uploadType +" message:" +response.ToString());
            this.resetPreferredUri();
            return false;
        }



        /// <summary>
        /// Sends content as a JSON PUT and returns true for a 2xx reply. A non-success reply is
        /// logged and clears the cached base. Transport exceptions are not caught, so they reach
        /// the caller and leave the cache untouched.
        /// </summary>
        private async Task<bool> PutString(string content, Uri requestUri)
        {
            Logger.debug("Network Manager.PutString: START " + requestUri + " content: " + content);
            // Perform network operation
            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var stringContent = new StringContent(content, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await httpClient.PutAsync(requestUri, stringContent);

            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            Logger.debug("NetworkManager.PutString: UFAIL "+requestUri+" response: "+ response);
            this.resetPreferredUri();
            return false;
        }


        /// <summary>
        /// POST counterpart of PutString with the same rules: true on 2xx, a cache reset on a
        /// failed status, and exceptions passed on to the caller.
        /// </summary>
        private async Task<bool> PostString(string content, Uri requestUri)
        {
            Logger.debug("Network Manager: URL POST: "+ requestUri +" content:" + content);

            HttpClient httpClient = new HttpClient();
            // Request API
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            var httpContent = new StringContent(content, Encoding.UTF8, "application/json");
            // Perform network operation
            HttpResponseMessage response = await httpClient.PostAsync(requestUri, httpContent);

            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            else
            {
                Logger.debug("Network Manager.PostString FAIL: " + requestUri + " response:" + response);
                this.resetPreferredUri();
                return false;
            }
        }

        #endregion PELLENIX_methods

        #region EXTERNAL_methods
        /// <summary>
        /// Resolves a base first, probing if nothing is cached, then probes that base again. A cold
        /// cache can mean three probes: local, cloud, then the recheck. A failed recheck clears the
        /// cache and reports Offline, and so does any exception.
        /// </summary>
        public NetworkStatusType GetNetworkStatus()
        {
            try
            {
                if (CheckConnectionTo(GetPreferredUri() + HEALTH_CHECK_API_QUICK))
                {
                    // Only LocalAvailable or CloudOnly can reach this point, because a null base
                    // makes the probe fail.
                    return this.preferredUri;
                }
                else
                {
                    this.resetPreferredUri();
                    return NetworkStatusType.Offline;
                }
            }
            catch (Exception e)
            {
                Logger.error("NetworkManager.GetNetworkStatus" + e.Message + " " + e.StackTrace);
                return NetworkStatusType.Offline;
            }
        }

        /// <summary>
        /// Probes only when nothing usable is cached. Local is tried before cloud, so local wins
        /// when both answer. A chosen base is kept without rechecking until a failure elsewhere
        /// resets it. Returns null when neither host answers.
        /// </summary>
        private String GetPreferredUri()
        {
            if (this.preferredUri == NetworkStatusType.NONE || this.preferredUri == NetworkStatusType.Offline)
            {
                if (CheckConnectionTo(localUri + HEALTH_CHECK_API_QUICK))
                {
                    Logger.info("NetworkManager.GetPreferredUri LOCAL " + localUri);
                    this.preferredUri = NetworkStatusType.LocalAvailable;

                }
                else if (CheckConnectionTo(cloudUri + HEALTH_CHECK_API_QUICK))
                {
                    Logger.info("NetworkManager.GetPreferredUri CLOUD " + cloudUri);
                    this.preferredUri = NetworkStatusType.CloudOnly;
                }
                else
                {
                    this.preferredUri = NetworkStatusType.Offline;
                }
            }

            if (this.preferredUri == NetworkStatusType.CloudOnly)
            {
                return cloudUri;
            }
            else if (this.preferredUri == NetworkStatusType.LocalAvailable)
            {
                return localUri;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception gives false: an offline base, a null body, or a "data" value that cannot
        /// bind as a bool. The location text goes into the path unescaped.
        /// </summary>
        public async Task<bool> IsLocationTakenAlready(string location)
        {
            string responseString = null;
            try
            {
                responseString = await SendHttpRequestMessageAsync(HttpMethod.Get, new Uri(this.PreferredUri + HINTS_API + "hardware/activity/isactive/location/" + location));

                JavaScriptSerializer ser = new JavaScriptSerializer();
                dynamic jsonRpc = ser.Deserialize<dynamic>(responseString);

                dynamic thingy = jsonRpc["data"];
                Logger.error("NetworkManager.IsLocationTakenAlready  return: " + thingy);
                // The dynamic "data" value is converted to bool on return, so a non-boolean value
                // throws and the catch returns false.
                return thingy;
            }
            catch (Exception e)
            {
                Logger.error("NetworkManager.IsLocationTakenAlready cannot get IsLocationTakenAlready response: " + responseString + " Error:" + e.Message + " " + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Static check used before any manager exists. Tries cloud, then local, then the fixed
        /// local development address, stopping at the first that answers. The last probe does not
        /// depend on subDomain, so a running development server makes every name pass.
        /// </summary>
        public static bool CheckSubdomain(string subDomain)
        {
            return CheckConnectionTo("https://" + subDomain + ".pellenix.example/" + HEALTH_CHECK_API_QUICK)
                || CheckConnectionTo("https://" + subDomain + ".local.pellenix.example/" + HEALTH_CHECK_API_QUICK)
                || CheckConnectionTo("http://localhost:8080/" + HEALTH_CHECK_API_QUICK);
        }

        /// <summary>
        /// Makes a blocking request with a 3 second timeout and returns true only for a 200 or 302
        /// status. Error statuses surface as exceptions from GetResponse, and those, like
        /// unreachable hosts or malformed URIs, are logged and return false.
        /// </summary>
        public static bool CheckConnectionTo(String uri)
        {
            HttpWebResponse response;
            try
            {
                bool result = false;
                var webRequest = WebRequest.Create(uri);
                webRequest.Timeout = 3000;
                response = (HttpWebResponse)webRequest.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Found)
                {
                    result = true;
                }

                response.Close();
                using (response)
                {
                    if (result)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
            }
            catch (Exception e)
            {
                Logger.debug("NetworkManager.CheckConnectionTo: " + uri.ToString() + " Exception: " + e.Message + " " + e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Each present field writes a trailing comma, and isPrimary is always written last and
        /// closes the object, so any mix of omitted fields still yields valid JSON. For example,
        /// deviceId "7" with isPrimary true gives {"deviceId":"7","isPrimary": 1}. Ids are sent as
        /// JSON strings.
        /// </summary>
        public async Task<bool> PostDeviceLocationSave(string deviceId, string locationId, string remoteLocationId, string deviceRole, bool isPrimary)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{");
            if (!String.IsNullOrEmpty(deviceId))
            {
                sb.Append("\"deviceId\":");
                sb.Append(JsonString(deviceId)).Append(",");
            }
            if (!String.IsNullOrEmpty(locationId))
            {
                sb.Append("\"locationId\":");
                sb.Append(JsonString(locationId)).Append(",");
            }
            if (!String.IsNullOrEmpty(remoteLocationId))
            {
                sb.Append("\"remoteLocationId\":");
                sb.Append(JsonString(remoteLocationId)).Append(",");
            }
            if (!String.IsNullOrEmpty(deviceRole))
            {
                sb.Append("\"deviceRole\":");
                sb.Append(JsonString(deviceRole)).Append(",");
            }
            sb.Append(isPrimary ? "\"isPrimary\": 1}" : "\"isPrimary\": 0}");
            return await PostString(sb.ToString(), new Uri(this.PreferredUri + HINTS_API + "util/device/location/save"));
        }

        /// <summary>
        /// Maps name and value to the detailName and detailValue keys. deviceId comes last with no
        /// trailing comma, as in
        /// {"detailCategory":"net","detailName":"mac","detailValue":"x","deviceId":"9"}.
        /// </summary>
        public async Task<bool> PostDeviceDetail(string remoteDeviceId, string detailCategory, string name, string value)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{");
            if (!String.IsNullOrEmpty(detailCategory))
            {
                sb.Append("\"detailCategory\":");
                sb.Append(JsonString(detailCategory)).Append(",");
            }
            if (!String.IsNullOrEmpty(name))
            {
                sb.Append("\"detailName\":");
                sb.Append(JsonString(name)).Append(",");
            }
            if (!String.IsNullOrEmpty(value))
            {
                sb.Append("\"detailValue\":");
                sb.Append(JsonString(value)).Append(",");
            }
            if (!String.IsNullOrEmpty(remoteDeviceId))
            {
                sb.Append("\"deviceId\":");
                sb.Append(JsonString(remoteDeviceId));
            }
            sb.Append("}");
            return await PostString(sb.ToString(), new Uri(this.PreferredUri + HINTS_API + "util/device/detail/create"));
        }


        /// <summary>
        /// restaurantId is always written, with 1 as the default. For example, the name Bar gives
        /// {"restaurantId":1,"name":"Bar"}.
        /// </summary>
        public async Task<bool> PostNewLocation(string name, int restaurantId = 1)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{");
            sb.Append("\"restaurantId\":");
            sb.Append(restaurantId).Append(",");
            if (!String.IsNullOrEmpty(name))
            {
                sb.Append("\"name\":");
                sb.Append(JsonString(name));
            }
            sb.Append("}");

            return await PostString(sb.ToString(), new Uri(this.PreferredUri + HINTS_API + "util/location/create"));
        }

        /// <summary>
        /// Writes restaurantId, then typeName followed by a comma, then description.
        /// </summary>
        public async Task<bool> PostNewDeviceType(string description, string typeName, int restaurantId = 1)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("{");
            sb.Append("\"restaurantId\":");
            sb.Append(restaurantId).Append(",");
            if (!String.IsNullOrEmpty(typeName))
            {
                sb.Append("\"typeName\":");
                sb.Append(JsonString(typeName)).Append(",");
            }
            if (!String.IsNullOrEmpty(description))
            {
                sb.Append("\"description\":");
                sb.Append(JsonString(description));
            }
            sb.Append("}");
            return await PostString(sb.ToString(), new Uri(this.PreferredUri + HINTS_API + "util/device/type/create"));
        }

        /// <summary>
        /// Posts directly rather than through PostString so the reply body can be returned. It
        /// returns the response text on 2xx and null otherwise. Unlike PostString, a failed status
        /// here does not clear the cached base. localId is sent as "ip", and machine is always
        /// written, so null becomes "".
        /// </summary>
        public async Task<string> PostNewDevice(string localId, string machine, string name, string typeId, int restaurantId = 1, int port = 0)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");

            if (!String.IsNullOrEmpty(name))
            {
                sb.Append("\"name\":");
                sb.Append(JsonString(name)).Append(",");
            }

            if (!String.IsNullOrEmpty(localId))
            {
                sb.Append("\"ip\":");
                sb.Append(JsonString(localId)).Append(",");
            }

            sb.Append("\"machine\":");
            sb.Append(JsonString(machine)).Append(",");

            sb.Append("\"port\":");
            sb.Append(port).Append(",");

            sb.Append("\"restaurantId\":");
            sb.Append(restaurantId).Append(",");

            if (!String.IsNullOrEmpty(typeId))
            {
                sb.Append("\"typeId\":");
                sb.Append(JsonString(typeId));
            }
            sb.Append("}");

            HttpClient httpClient = new HttpClient();
            // Request API
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            var content = new StringContent(sb.ToString(), Encoding.UTF8, "application/json");
            // Perform network operation
            HttpResponseMessage respMsg = await httpClient.PostAsync(new Uri(this.PreferredUri + HINTS_API + "util/device/create"), content);

            // Runs after the request has completed, so it records the body that was just sent.
            Logger.error("NetworkManager.PostNewDevice START - url: " + this.PreferredUri + "HintsService/v1.0/rest/util/device/create request: " + sb.ToString().Replace("\\", "\\\\"));

            if (respMsg.IsSuccessStatusCode)
            {
                // The data will be a JSON string
                sb.Clear();
                using (Stream stream = await respMsg.Content.ReadAsStreamAsync())
                {
                    if (stream == null)
                    {
                       return null;
                    }

                    using (StreamReader reader = new StreamReader(stream))
                    {
                        if (reader == null)
                        {
                            return null;
                        }

                        while (!reader.EndOfStream)
                        {
                            // Reading line by line rewrites line endings as Environment.NewLine
                            // and adds one after the last line.
                            sb.AppendLine(reader.ReadLine());
                        }
                    }
                }
                return sb.ToString();
            }
            else
            {
                Logger.error("NetworkManager.PostNewDevice Invalid resposne - url: " + this.PreferredUri +"HintsService/v1.0/rest/util/device/create request: " + sb.ToString() + " response: "+respMsg);
            }
            return null;
        }

        /// <summary>
        /// Sends the device id as a JSON string under "id", always includes port and restaurantId,
        /// and updates through PUT with PutString's reset-on-failure rule.
        /// </summary>
        public async Task<bool> PutExistingDevice(string remoteId, string name, string localId, string typeId, string statusFlag, int restaurantId = 1, int port = 0)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");

            if (!String.IsNullOrEmpty(remoteId))
            {
                sb.Append("\"id\":");
                sb.Append(JsonString(remoteId)).Append(",");
            }

            if (!String.IsNullOrEmpty(name))
            {
                sb.Append("\"name\":");
                sb.Append(JsonString(name)).Append(",");
            }

            if (!String.IsNullOrEmpty(localId))
            {
                sb.Append("\"ip\":");
                sb.Append(JsonString(localId)).Append(",");
            }

            sb.Append("\"port\":");
            sb.Append(port).Append(",");

            sb.Append("\"restaurantId\":");
            sb.Append(restaurantId).Append(",");
            if (!String.IsNullOrEmpty(typeId))
            {
                sb.Append("\"typeId\":");
                sb.Append(JsonString(typeId));
            }
            sb.Append("}");

            return await PutString(sb.ToString(), new Uri(this.PreferredUri + HINTS_API + "util/device/update"));
        }

        /// <summary>
        /// Makes a synchronous form-encoded POST to the error-log script under the preferred base
        /// and returns the reply text. The text fields are URL-encoded, so the ASCII byte
        /// conversion loses nothing. An error status throws from GetResponse and is not caught.
        /// </summary>
        public async Task<string> PostJsErrorLog(String error, String file, int line, String stack)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.PreferredUri + "/portalDispensary/php/log_js_error.php");
            var sb = new StringBuilder();

            sb.Append("error=" + WebUtility.UrlEncode(error) + "&");
            sb.Append("file=" + WebUtility.UrlEncode(file) + "&");
            sb.Append("line=" + line + "&");
            sb.Append("stack=" + WebUtility.UrlEncode(stack));

            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(sb.ToString());

            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = bytes.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }
            return new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()).ReadToEnd();
        }
        #endregion EXTERNAL_methods

        #region INTERNAL_methods
        /// <summary>
        /// Uses a 5 second timeout and reads headers first so the body can be streamed. A
        /// non-success status is logged and returns null without touching the cached base.
        /// Exceptions, such as a timeout surfacing as TaskCanceledException or a connection
        /// failure, are logged and rethrown. On success, each body line is followed by a newline.
        /// </summary>
        private async Task<string> SendHttpRequestMessageAsync(HttpMethod method, Uri uri)
        {
            StringBuilder sb = new StringBuilder();

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var requestMessage = new HttpRequestMessage(method, uri);

                    if (requestMessage == null)
                    {
                        return null;
                    }

                    using (HttpResponseMessage response = await client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // Check response to see if the response is not null and was successful
                        if (!(response != null
                            && response.Content != null
                            && response.IsSuccessStatusCode))
                        {
                            Logger.error("NetworkManager.SendHttpRequestMessageAsync bad response:" + response);
                            return null;
                        }

                        // The data will be a JSON string
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        {
                            if (stream == null)
                            {
                                return null;
                            }

                            using (StreamReader reader = new StreamReader(stream))
                            {
                                if (reader == null)
                                {
                                    return null;
                                }

                                while (!reader.EndOfStream)
                                {
                                    sb.AppendLine(reader.ReadLine());
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.error("NetworkManager.SendHttpRequestMessageAsync Cannot complete connection to: " + uri.ToString() + " Error: " + e.ToString());
                    throw e;
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// new Uri is built inside the try, so an unresolved base throws UriFormatException here
        /// and is rethrown for GetAllLocations to pass on. Other failures are logged and return
        /// null.
        /// </summary>
        private async Task<String> GetLocationsListAsync()
        {
            try
            {
                return await SendHttpRequestMessageAsync(HttpMethod.Get, new Uri(this.PreferredUri + HINTS_API + "util/location/restaurant/1/get"));
            }
            catch (UriFormatException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                Logger.warn("NetworkManager.GetLocationsListAsync " + this.PreferredUri + HINTS_API +"util/location/restaurant/1/get Exception: " + e.ToString());
            }
            return null;
        }


        /// <summary>
        /// Any failure, an unresolved base included, is logged and turns into null.
        /// </summary>
        public async Task<String> GetDeviceTypeListAsync()
        {
            try
            {
                return await SendHttpRequestMessageAsync(HttpMethod.Get, new Uri(this.PreferredUri + HINTS_API + "util/restaurant/1/device/type/list"));
            }
            catch (Exception e)
            {
                Logger.warn(this.PreferredUri + HINTS_API + "util/restaurant/1/device/type/list  Exception: " + e.ToString());
            }
            return null;

        }

        /// <summary>
        /// Returns the raw device-list text, or null after logging any exception.
        /// </summary>
        public async Task<String> GetDeviceListAsync()
        {
            try
            {
                return await SendHttpRequestMessageAsync(HttpMethod.Get, new Uri(this.PreferredUri + HINTS_API + "util/restaurant/1/device/list"));
            }
            catch
            {
                Logger.warn("Issue calling hints at " + this.PreferredUri + HINTS_API + "util/restaurant/1/device/list");
                return null;
            }
        }

        /// <summary>
        /// Has no catch, so an unresolved base, a timeout or a connection error reaches the caller
        /// as an exception. locationName goes into the path unescaped.
        /// </summary>
        public async Task<String> GetRequestFromServerAsync(string locationName)
        {
            return await SendHttpRequestMessageAsync(HttpMethod.Get, new Uri(this.PreferredUri + HINTS_API + "hardware/activity/location/" + locationName + "?version=" + PELLENIX_VERSION));

        }

        /// <summary>
        /// Returns the devices for one location as raw text, or null after logging any exception.
        /// </summary>
        public async Task<String> GetLocationDeviceAsync(string locationId)
        {
            try
            {
                return await SendHttpRequestMessageAsync(HttpMethod.Get, new Uri(this.PreferredUri + HINTS_API + "util/location/" + locationId + "/device"));
            }
            catch
            {
                Logger.warn(this.PreferredUri + HINTS_API + "util/location/" + locationId + "/device");
                return null;
            }
        }
        #endregion INTERNAL_methods
    }
}
