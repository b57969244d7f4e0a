// Stand-in for the host's API (Realisable.*): one error or warning line of the process log.
namespace Realisable.Log
{
    public class ErrorEntry
    {
        public string ErrorReason { get; set; }

        public string ResultCode { get; set; }
    }
}
