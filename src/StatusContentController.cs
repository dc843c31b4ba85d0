using System;

namespace IxleLix.Objects
{
    /// <summary>
    /// Shows the agent's status lines on the console.
    /// </summary>
    public class StatusContentController
    {
        public void StatusUpdate(StatusLevel status, string message)
        {
            Console.WriteLine(status + ": " + message);
        }
    }
}
