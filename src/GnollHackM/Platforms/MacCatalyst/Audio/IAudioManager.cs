/*
 * Contract for creating a player from in-memory audio bytes, with an MP3 flag.
 */
namespace GnollHackM.Platforms.MacCatalyst.Audio
{
    public interface IAudioManager
    {
        IAudioPlayer CreatePlayer(byte[] audioData, bool mp3);
    }
}
