/*
 * Holds one device record: type, local and remote identifiers, machine, name and status flag.
 */
namespace IxleLix
{
    public class HintsDevice
    {
        public string TypeId { get; set; }
        public string LocalId { get; set; }
        public string RemoteId { get; set; }
        public string Machine { get; set; }
        public string Name { get; set; }
        public string StatusFlag { get; set; }
    }
}
