using System.Net;

namespace GnollHackX
{
    /// <summary>
    /// Interpretation of the answers of save-files endpoints.
    /// </summary>
    public static class GHSaveFileTrackingResults
    {
        /// <summary>
        /// The HTTP status code 422 Unprocessable Entity.
        /// </summary>
        public const int UnprocessableEntityStatusCode = 422;

        /// <summary>
        /// The HTTP status code 423 Locked.
        /// </summary>
        public const int LockedStatusCode = 423;

        /// <summary>
        /// Whether an answer from a save-files endpoint means that the server refused the request.
        /// </summary>
        /// <param name="useStatus">Status code of the answer.</param>
        /// <returns>True for 403 Forbidden and 422 Unprocessable Entity.</returns>
        public static bool IsRejection(HttpStatusCode useStatus)
        {
            // Only 403 and 422 count; any other status, 423 included, is not a rejection.
            return useStatus == HttpStatusCode.Forbidden ||
                   useStatus == HttpStatusCode.UnprocessableEntity;
        }

        /// <summary>
        /// Whether a rejection has to be checked before it can be interpreted further.
        /// </summary>
        /// <param name="useStatus">Status code of the answer.</param>
        /// <returns>True for 403 Forbidden.</returns>
        public static bool NeedsCredentialCheck(HttpStatusCode useStatus)
        {
            // 422 needs no check because Decide treats it as not accepted whatever the check
            // returns.
            return useStatus == HttpStatusCode.Forbidden;
        }

        /// <summary>
        /// Decides how a rejection is to be treated, given the outcome of the credentials check.
        /// </summary>
        /// <param name="useStatus">Status code of the original answer.</param>
        /// <param name="checkSucceeded">Whether the credentials check succeeded.</param>
        /// <param name="checkHasStatusCode">Whether the credentials check produced a status code.</param>
        /// <param name="checkStatusCode">Status code of the credentials check.</param>
        /// <param name="isSilent">Whether the save file was not accepted without the player being told.</param>
        /// <returns>The kind of rejection.</returns>
        public static SaveFileTrackingRejection Decide(HttpStatusCode useStatus, bool checkSucceeded, bool checkHasStatusCode, HttpStatusCode checkStatusCode, bool isSilent)
        {
            bool isForbidden = useStatus == HttpStatusCode.Forbidden;
            bool lockedOnCheck = checkHasStatusCode && checkStatusCode == HttpStatusCode.Locked;
            // A 403 is a refusal of the file itself when the credentials check succeeds or answers
            // 423 Locked; a 422 always is.
            bool notAccepted = useStatus == HttpStatusCode.UnprocessableEntity ||
                               (isForbidden && (checkSucceeded || lockedOnCheck));

            // isSilent only picks between the two not-accepted kinds and never affects the other
            // outcomes.
            if (notAccepted)
                return isSilent ? SaveFileTrackingRejection.SaveFileNotAcceptedSilently : SaveFileTrackingRejection.SaveFileNotAccepted;

            if (isForbidden && checkHasStatusCode && checkStatusCode == HttpStatusCode.Forbidden)
                return SaveFileTrackingRejection.CredentialsRefused;

            // Reached for a check without a status, for any other check status, and for a
            // useStatus that is neither 403 nor 422.
            return SaveFileTrackingRejection.CheckFailed;
        }
    }
}
