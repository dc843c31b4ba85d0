using System.Collections.Generic;

namespace IxleLix
{
    public class WiaScannerManager
    {
        /// <summary>
        /// Private and static, so it is shared across the process and reachable only inside this
        /// class.
        /// </summary>
        static List<WiaScanner> AllScanners { get; set; }
    }
}
