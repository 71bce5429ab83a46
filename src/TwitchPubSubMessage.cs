/*
 * Holds a message string, its targets, and a content type that defaults to application/json.
 */
namespace BrisaTec.Ccg
{
    class TwitchPubSubMessage
    {
        public string message;
        public TwitchPubSubMessageTarget[] targets;
        public string content_type = "application/json";

        public TwitchPubSubMessage(string message, params TwitchPubSubMessageTarget[] targets)
        {
            this.message = message;
            this.targets = targets;
        }
    }
}
