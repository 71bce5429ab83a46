// The kinds of emote message a player sends; values below Emote1 are the EmoteClass emotes, Emote1 onward the player's own emote slots.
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
