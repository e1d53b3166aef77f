/*
 * Feedback states, numbered 0 to 7 by position and stored as an int.
 */
namespace GALREVAN.Framework.Entities.Enums
{
    public enum StatusEnum
    {
        Waiting,
        SubWaiting,
        Open,
        SubSendback_Open,
        Close,
        SubClosed_Close,
        Reject,
        SubRejected_Reject
    }
}
