namespace IxleLix
{
    /// <summary>
    /// Asks the agent to register its devices again.
    /// </summary>
    public class AgentRefreshDevicesRequest : HardwareRequest
    {
    }
}
