/*
 * Carries one receipt print: the id of the device that prints it, whether the content comes as a
 * URL or as a page, and whether the drawer should open afterwards.
 */
namespace IxleLix
{
    public class PrintReceiptRequest : HardwareRequest
    {
        public enum ContentTypes { URL, WEBPAGE };

        public ContentTypes ContentType { get; private set; }
        public string ContentURL { get; private set; }
        /// <summary>
        /// This is the only property that can be set after construction, and the constructor leaves
        /// it null.
        /// </summary>
        public string ContentHTML { get; set; }
        public bool PopDrawer { get; private set; }

        public PrintReceiptRequest(string deviceId, ContentTypes contentType, string contentURL, bool popDrawer)
        {
            DeviceId = deviceId;
            ContentType = contentType;
            ContentURL = contentURL;
            PopDrawer = popDrawer;
        }
    }
}
