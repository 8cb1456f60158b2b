/*
 * Reports the status of a method run, with error code and message.
 */
namespace CalvaRex
{
    public class MethodResult
    {
        public string Status { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
