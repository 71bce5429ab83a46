/*
 * Names Twitch PubSub message targets, with broadcast as zero and global as one.
 */
namespace BrisaTec.Ccg
{
  internal enum TwitchPubSubMessageTarget
  {
    /// <summary>
    /// Because these member names are lowercase, their ToString text is lowercase too.
    /// </summary>
    broadcast = 0,
    global = 1,
  }
}
