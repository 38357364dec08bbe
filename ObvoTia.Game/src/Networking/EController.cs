namespace Networking
{
    // The first byte of every message. Values run from 0 without gaps: MonoNetwork drops any
    // byte past the last one, and 255 starts a punch packet.
    public enum EController : byte
    {
        JOIN,
        CAR_STATE,
        UPDATE_LOBBY,
        UPDATE_PLAYER,
        CHAT_MESSAGE,
        LEAVE,
        ALIVE,
        TRACK_DATA,
        TRACK_RECEPTION_STATUS,
        UPDATE_GAMESTATE,
        RACE_STATE,
        POWERUP_ACTIVATION,
        LOBBY_UPDATE_COPY_REQUEST
    }
}
