/*
 * Event arguments that carry a single exception to event handlers.
 */
using System;

namespace SolraVio.Downloader.AudioExtractor
{
    public class ErrorOccurredEventArg : EventArgs
    {
        public readonly Exception Exception;

        public ErrorOccurredEventArg(Exception exception)
        {
            Exception = exception;
        }
    }
}
