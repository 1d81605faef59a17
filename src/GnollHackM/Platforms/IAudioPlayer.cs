namespace GnollHackM.Platforms
{
    /// <summary>
    /// A player that a platform's IAudioManager builds from encoded audio bytes.
    /// </summary>
    public interface IAudioPlayer
    {
    }
}
