/*
 * Defines an exception for track playback failures that carries an error category and builds its
 * message from that category. Both constructors pass the category to the same static formatter and
 * store it in the Error property.
 */
using System;

namespace SolraVio.Downloader.Logic.Playback
{
    public class TrackPlayerException : Exception
    {
        public enum ErrorKind
        {
            CommonError = 0,

            ContentUnavailable = 1,

            PlayerInitializationFailed = 2,

            PlaybackError = 3
        }

        private const string MessageCommonError = "Common error";
        private const string MessageContentUnavailable = "Content unavailable";
        private const string MessagePlayerInitializationFailed = "Player intialization failed";
        private const string MessagePlaybackError = "Playback failed";

        public TrackPlayerException(ErrorKind error)
            : base(FormatMessage(error))
        {
            Error = error;
        }

        public TrackPlayerException(ErrorKind error, Exception innerException)
            : base(FormatMessage(error, innerException), innerException)
        {
            Error = error;
        }

        /// <summary>
        /// Setting this after construction does not change Message, which was fixed when the base
        /// constructor ran.
        /// </summary>
        public ErrorKind Error { get; set; }

        private static string FormatMessage(ErrorKind error, Exception innerException = null)
        {
            string result;
            switch (error)
            {
                case ErrorKind.CommonError:
                    result = MessageCommonError;
                    break;
                    
                case ErrorKind.ContentUnavailable:
                    result = MessageContentUnavailable;
                    break;
                    
                case ErrorKind.PlayerInitializationFailed:
                    result = MessagePlayerInitializationFailed;
                    break;
                    
                case ErrorKind.PlaybackError:
                    result = MessagePlaybackError;
                    break;

                // Values outside the defined kinds, such as a cast (ErrorKind)7, give an empty
                // base text.
                default:
                    result = string.Empty;
                    break;
            }

            if (innerException != null)
            {
                // Appends the inner exception's ToString() output with no space after the colon,
                // e.g. "Playback failed because:" followed by its type, message and stack trace.
                result = string.Format("{0} because:{1}", result, innerException);
            }

            return result;
        }
    }
}
