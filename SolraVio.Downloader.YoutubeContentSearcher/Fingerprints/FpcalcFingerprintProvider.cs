/*
 * Computes an audio fingerprint for an entry by fetching its track through the track provider and
 * running the external fpcalc tool on the file. The file path is recorded before fpcalc runs, so
 * ClearCache later deletes every fetched file, including files whose fingerprinting failed.
 * ComputeFingerprint also stores the fetched LocalEntry on the entry itself, where callers can
 * read it afterwards.
 */
using SolraVio.Downloader.Infrastructure.Abstract;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SolraVio.Downloader.YoutubeContentSearcher.Fingerprints
{
    public class FpcalcFingerprintProvider : IFingerprintsProvider, ICacheble
    {
        #region Constants

        private const string FpcalcArgumentsTemplate = "-raw -length {0} \"{1}\"";
        private const string FingerprintsStart = "FINGERPRINT=";

        #endregion

        #region Fields

        private ITrackProvider _trackProvider;
        private IInfrastructure _infrastructure;
        private string _fpcalcPath;
        private List<string> _cachedFilesPaths;

        #endregion

        #region Constructors

        public FpcalcFingerprintProvider(string fpcalcPath, ITrackProvider trackProvider, IInfrastructure infrastructure)
        {
            _trackProvider = trackProvider;
            _infrastructure = infrastructure;
            _fpcalcPath = fpcalcPath;
            _cachedFilesPaths = new List<string>();
        }

        #endregion

        #region IFingerprintsProvider

        public object ComputeFingerprint(IEntry entry)
        {
            // Returns null without starting fpcalc when the provider yields no track.
            var localEntry = _trackProvider.ObtainTrack(entry);
            if (null == localEntry)
            {
                return null;
            }

            entry.LocalEntry = localEntry;
            _cachedFilesPaths.Add(entry.LocalEntry.TrackPath);

            // Example: a TrackLength of 30 and the path x.mp3 give the arguments -raw -length 30
            // "x.mp3"; the quotes keep paths with spaces intact.
            var arguments = string.Format(FpcalcArgumentsTemplate, localEntry.TrackLength, localEntry.TrackPath);
            var startInfo = new ProcessStartInfo(_fpcalcPath, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

            uint value = 0;
            var fingerprints = new List<uint>();
            string stringValue = string.Empty;
            using (var process = _infrastructure.ProcessInfrastructure.Start(startInfo))
            {
                using (var outputStream = process.StandardOutput)
                {
                    // The whole output is read before WaitForExit, so the child cannot block on a
                    // full output pipe while this process waits for it to exit.
                    stringValue = outputStream.ReadToEnd();
                    stringValue = stringValue.Trim(' ');
                    var pos = stringValue.IndexOf(FingerprintsStart);
                    if (pos != -1)
                    {
                        var splittedStringValue = stringValue.Substring(pos).Remove(0, FingerprintsStart.Length).Split(',').ToList();
                        foreach (var strVal in splittedStringValue)
                        {
                            // Each comma-separated item is parsed as a 64-bit integer and narrowed
                            // to uint with unchecked, so both negative 32-bit values and values up
                            // to 4294967295 fit. Int64.Parse accepts surrounding whitespace such
                            // as a trailing newline, but an item that is not a number throws
                            // FormatException.
                            value = unchecked((uint)Int64.Parse(strVal));
                            fingerprints.Add(value);
                        }
                    }
                    else
                    {
                        // When the marker is missing, the exception message carries at most the
                        // first 50 characters of the output.
                        throw new FormatException("Fpcalc output stream has invalid format: " + stringValue.Substring(0, (stringValue.Length > 50 ? 50 : stringValue.Length)));
                    }
                }

                process.WaitForExit();
                // A non-zero exit code fails the call even if fingerprint values were already
                // parsed.
                if (process.ExitCode != 0)
                {
                    throw new ApplicationException("Fpcalc exit code is not zero");
                }
            }

            // The result is a uint array returned as object.
            return fingerprints.ToArray();
        }

        #endregion

        #region ICacheble

        /// <summary>
        /// Deletion errors are swallowed per file, so one locked or missing file does not stop the
        /// rest; the list is emptied afterwards either way.
        /// </summary>
        public void ClearCache()
        {
            foreach (var file in _cachedFilesPaths)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                    // do not break clean up cycle here
                }
            }

            _cachedFilesPaths.Clear();
        }
        #endregion

        #region Methods

        #endregion
    }
}
