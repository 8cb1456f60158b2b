/*
 * A name paired with a group label, both plain strings.
 */
namespace tasker
{
    public class MethodTriggerItem
    {
        public string Name { get; set; }
        public string Group { get; set; }
    }
}
