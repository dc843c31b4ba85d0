namespace IxleLix
{
    /// <summary>
    /// One hardware request received from the server, with the local id of the device that
    /// carries it out.
    /// </summary>
    public abstract class HardwareRequest
    {
        public enum ActionTypes { PAGE_SCAN, PRINT_RECEIPT, PRINT_ZEBRA, AGENT_REFRESH_DEVICES };

        public string DeviceId { get; protected set; }
        public string CustomerId { get; protected set; }
        public string DetailName { get; protected set; }
        public string UploadType { get; protected set; }
    }
}
