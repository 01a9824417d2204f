/*
 * Reports the outcome of an access assignment: a success flag, a failure reason and an error
 * message.
 */
namespace GardaVia.PacsCmn
{
    public class AccessAssignmentResult
    {
        public bool ISSuccess { get; set; }

        public AccessAssignmentFailureReason FailureReason { get; set; }

        public string ErrorMessage { get; set; }
    }
}
