/*
 * Message types numbered right after the last EmoteClass value.
 */
namespace BrisaTec.Ccg
{
    public enum MessageType
    {
        Emote1 = (int)EmoteClass.Count,
        Emote2,
        Emote3,
        Emote4,
        Emote5,
        Emote6,
        Emote7,
        Emote8,
    }
}
