namespace IxleLix
{
    public class PrintZebraRequest : HardwareRequest
    {
        public string ContentZPL { get; private set; }

        /// <summary>
        /// deviceRole has already chosen the printer, when DeviceId was found.
        /// </summary>
        public PrintZebraRequest(string deviceId, string content, string deviceRole)
        {
            DeviceId = deviceId;
            ContentZPL = content;
        }
    }
}
