/*
 * Four operation states; Unknown comes first, so an unset value reads as Unknown.
 */
namespace OBDALIA.MetaTrader
{
    public enum OperationStatus
    {
        Unknown,
        InProgress,
        Completed,
        Failed
    }
}
