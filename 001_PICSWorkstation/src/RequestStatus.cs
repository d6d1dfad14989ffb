/*
 * The states of a card request. EnumRequestStatus holds the ids of the EnumRequestStatus table;
 * RequestStatus names the same states as a new request and the submission list see them.
 */
namespace PICSWorkstation
{
    public enum EnumRequestStatus
    {
        Pending = 1,
        Submitted = 2,
        Deleted = 3
    }

    public class RequestStatus
    {
        public enum eRequestState
        {
            Waiting = (int)EnumRequestStatus.Pending
        }

        public const EnumRequestStatus Queued = EnumRequestStatus.Pending;
        public const EnumRequestStatus Submitted = EnumRequestStatus.Submitted;
        public const EnumRequestStatus Deleted = EnumRequestStatus.Deleted;
    }
}
