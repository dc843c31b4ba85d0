/*
 * Declares two enums, one for network reachability and one for message status levels.
 */
namespace IxleLix
{
    public enum NetworkStatusType { CloudOnly, LocalAvailable, Offline, NONE }
    public enum StatusLevel { ERROR, INFO, SUCCESS }
}
