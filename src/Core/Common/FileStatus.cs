/*
 * Five file states, numbered zero to four in declaration order.
 */
namespace CyreTra.Core.Common
{
    public enum FileStatus
    {
        Available,
        Missing,
        Modified,
        Moved,
        PathChanged
    }
}
