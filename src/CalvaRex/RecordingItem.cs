/*
 * Pairs an action with its timestamp, both kept as strings.
 */
using System;

namespace CalvaRex
{
    public class RecordingItem
    {
        public string Timestamp { get; set; }
        public string Action { get; set; }
    }
}
