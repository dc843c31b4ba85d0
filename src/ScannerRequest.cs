/*
 * Carries one scan request: the device id, the customer id, detail name and upload type passed
 * along with it, and the requested resolution in dots per inch.
 */
namespace IxleLix
{
    public class ScannerRequest : HardwareRequest
    {
        public int RequestedDpi { get; private set; }

        public ScannerRequest(string deviceId, string customerId, string detailName, string uploadType, int requestedDpi)
        {
            DeviceId = deviceId;
            CustomerId = customerId;
            DetailName = detailName;
            UploadType = uploadType;
            RequestedDpi = requestedDpi;
        }
    }
}
