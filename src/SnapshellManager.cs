/*
 * Declares SnapshellManager as a public class with no members or behavior.
 */
using System.Net.WebSockets;
using System.Windows.Forms;

namespace IxleLix {
    public class SnapshellManager {

      


    }
}
