/*
 * Reports a trigger's status, error code and message, plus the time it next runs.
 */
using System;

namespace CalvaRex
{
    public class TriggerResult
    {
        public string Status { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime NextRun { get; set; }
    }
}
