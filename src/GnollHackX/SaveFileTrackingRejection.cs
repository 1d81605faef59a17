namespace GnollHackX
{
    /// <summary>
    /// How a save-files endpoint's refusal is to be treated (GHSaveFileTrackingResults.Decide).
    /// </summary>
    public enum SaveFileTrackingRejection
    {
        /// <summary>The server did not accept the save file; the player is told.</summary>
        SaveFileNotAccepted,
        /// <summary>The server did not accept the save file, without the player being told.</summary>
        SaveFileNotAcceptedSilently,
        /// <summary>The credentials check answered 403: the credentials themselves were refused.</summary>
        CredentialsRefused,
        /// <summary>The credentials check failed or answered otherwise, so the refusal cannot be interpreted.</summary>
        CheckFailed,
    }
}
