/*
 * Writes ID3 tags into a downloaded MP3 with TagLib on a background task, so Write returns before
 * the file is touched. Any exception, such as a missing or locked file or a track without
 * NativeTrack, is caught and dropped, and the caller gets no sign of it.
 */
using System;
using System.Threading.Tasks;
using SolraVio.Downloader.Logic.Models;
using TagLib;


namespace SolraVio.Downloader.UI.Tools
{
    public static class Id3TagWriter
    {
        public static void Write(string mp3Path, Track track)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    using (File tagFile = File.Create(mp3Path))
                    {
                        // Existing tags are wiped first, so fields the track lacks end up empty
                        // instead of keeping old values.
                        tagFile.Tag.Clear();
                        tagFile.Tag.Comment = "dravoto.com";
                        // The performer comes from NativeTrack, while album and year come from the
                        // track's Album.
                        if (!string.IsNullOrEmpty(track.NativeTrack.ArtistName))
                        {
                            tagFile.Tag.Performers = new[] { track.NativeTrack.ArtistName };
                        }
                        if (track.Album != null && !string.IsNullOrEmpty(track.Album.Name))
                        {
                            tagFile.Tag.Album = track.Album.Name;
                        }
                        if (!string.IsNullOrEmpty(track.Name))
                        {
                            tagFile.Tag.Title = track.Name;
                        }
                        if (track.Album != null && track.Album.Year != null)
                        {
                            tagFile.Tag.Year = (uint)track.Album.Year.Value;
                        }

                        tagFile.Save();
                    }
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
