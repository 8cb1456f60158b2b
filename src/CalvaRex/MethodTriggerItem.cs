/*
 * Plain data holders: an item carries a name and a group label, and a group carries a name plus
 * element strings.
 */
using System.Collections.Generic;

namespace CalvaRex
{
    public class MethodTriggerItem
    {
        public string Name { get; set; }

        public string Group { get; set; }
    }

    public class MethodTriggerGroup
    {
        public string Name { get; set; }

        public List<string> Elements { get; set; }
    }
}
