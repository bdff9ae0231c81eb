/*
 * Works out where downloaded albums and tracks go on disk. In automatic mode the folder from user
 * settings is used without asking; otherwise a folder or save dialog asks the user. An album gets
 * a subfolder named from artist, year and album, and a caller can pass that folder back in when
 * asking for each track's path, so the tracks land inside it without further prompts. Missing
 * names fall back to fixed placeholders, and the result goes through
 * FilenameOperations.ValidateFileName.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;

using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Settings;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.UI.Tools
{
    public class DownloadPathProvider
    {
        private const string FileExtension = ".mp3";
        private const string Separator = " - ";

        /// <summary>
        /// Returns the full path of the album's own folder, or null or empty when there is no base
        /// folder: an empty settings folder in automatic mode, or a cancelled dialog. The folder is
        /// not created here; GetTrackDownloadPath creates it when it is passed in.
        /// </summary>
        public static string GetAlbumDownloadPath(IApplicationContext context, Album albumModel)
        {
            string path = null;
            IUserSettings userSettings = context.GlobalContext.UserSettings;
            
            if (userSettings.IsSaveToFolderAutomatically)
            {
                path = userSettings.SaveToFolder;
            }
            else
            {
                // The dialog opens at the saved folder, and its caption comes from the translation
                // manager under the key wndSavePathCaption.
                FolderBrowserDialog folderBrowser = new FolderBrowserDialog
                                                        {
                                                            SelectedPath = userSettings.SaveToFolder, 
                                                            ShowNewFolderButton = true, 
                                                            Description = (string)context.GlobalContext.TranslationManager.Translate("wndSavePathCaption")
                                                        };

                if (folderBrowser.ShowDialog() == DialogResult.OK)
                {
                    path = folderBrowser.SelectedPath;
                }
            }

            // Returned unchanged so callers can tell a cancelled choice from a real path;
            // Path.Combine would throw on null and would return a bare relative name for an empty
            // string.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // For artist "Foo", album "Bar" and no year, this appends "Foo - Bar".
            return Path.Combine(path, GetAlbumDefaultName(albumModel));
        }

        /// <summary>
        /// Returns the full file path for a track, or null if the user cancels the save dialog.
        /// albumFolderPath, such as the result of GetAlbumDownloadPath, takes the place of the
        /// settings folder and prevents the dialog; when it is given, the folder is created if it
        /// is missing.
        /// </summary>
        public static string GetTrackDownloadPath(IApplicationContext context, Track trackModel, string albumFolderPath = null)
        {
            IUserSettings userSettings = context.GlobalContext.UserSettings;
            string savePath = string.Empty;
            string fileName = GetTrackDefaultName(trackModel);

            if (userSettings.IsSaveToFolderAutomatically)
            {
                // A null or empty album folder falls back to the settings folder, as for a
                // single-track download.
                if (string.IsNullOrEmpty(albumFolderPath))
                {
                    savePath = userSettings.SaveToFolder;
                }
                else
                {
                    savePath = albumFolderPath;
                }

                // Only the album folder is created; the settings folder is never created here.
                if (albumFolderPath != null && (!Directory.Exists(albumFolderPath)))
                {
                    Directory.CreateDirectory(albumFolderPath);
                }
            }
            else
            {
                // With no album folder the user picks the exact file, so the dialog's result is
                // returned whole and not combined with fileName.
                if (string.IsNullOrEmpty(albumFolderPath))
                { 
                    // Prefilled with the default track name; DefaultExt is the extension without
                    // its dot ("mp3"), and AddExtension adds it when the user types a name without
                    // one.
                    SaveFileDialog saveFileDialog = new SaveFileDialog
                                                        {
                                                            Title = (string)context.GlobalContext.TranslationManager.Translate("wndSavePathCaption"),
                                                            InitialDirectory = userSettings.SaveToFolder,
                                                            AddExtension = true,
                                                            AutoUpgradeEnabled = true,
                                                            CheckFileExists = false,
                                                            CheckPathExists = true,
                                                            CreatePrompt = false,
                                                            DefaultExt = FileExtension.Remove(0, 1),
                                                            ValidateNames = true,
                                                            Filter = @"MP3 files (*.mp3)|*.mp3|All files (*.*)|*.*", 
                                                            FileName = fileName
                                                        };

                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        return saveFileDialog.FileName;
                    }

                    // Null tells the caller the user cancelled.
                    return null;
                }

                // When an album folder is given, it alone sets the location even in manual mode,
                // so no dialog appears.
                if (albumFolderPath != null && (!Directory.Exists(albumFolderPath)))
                {
                    Directory.CreateDirectory(albumFolderPath);
                }
                
                savePath = albumFolderPath;
            }
            // E.g. savePath "C:\Music\Foo - Bar" and fileName "Song.mp3" give "C:\Music\Foo -
            // Bar\Song.mp3".
            return Path.Combine(savePath, fileName);
        }

        /// <summary>
        /// The file name is the track name plus the extension, e.g. "Song" gives "Song.mp3" and an
        /// empty name gives "Unknown Track.mp3", before ValidateFileName runs.
        /// </summary>
        public static string GetTrackDefaultName(Track trackModel)
        {
            string artistName;
            string albumName;
            string trackName;
            ValidateNames(out artistName, out albumName, out trackName, trackModel);

            string nameFormat = FileExtension;

            StringBuilder nameBuilder = new StringBuilder();
            nameBuilder.Append(trackName).Append(nameFormat);

            return FilenameOperations.ValidateFileName(nameBuilder.ToString());
        }

        /// <summary>
        /// Builds "Artist - Album", or "Artist - Year Album" when the album has a year; a null
        /// album gives "Various Artists - Unknown Album".
        /// </summary>
        public static string GetAlbumDefaultName(Album albumModel)
        {
            string artistName;
            string albumName;
            ValidateNames(out artistName, out albumName, albumModel);

            const string nameFormat = Separator;
            
            StringBuilder nameBuilder = new StringBuilder();
            if (albumModel != null && albumModel.Year.HasValue)
            {
                // The nullable year is appended as an object, which boxes its underlying value and
                // prints the number, so year Y gives "Foo - Y Bar".
                nameBuilder.Append(artistName).Append(nameFormat).Append((object)albumModel.Year).Append(" ").Append(albumName);
            }
            else
            {
                nameBuilder.Append(artistName).Append(nameFormat).Append(albumName);
            }
            
            return FilenameOperations.ValidateFileName(nameBuilder.ToString());
        }

        /// <summary>
        /// Fills in defaults for missing album data: an empty artist becomes "Various Artists", an
        /// empty name becomes "Unknown Album", and a null album gets both.
        /// </summary>
        private static void ValidateNames(out string artistName, out string albumName, Album albumModel)
        {
            const string unknownAlbum = "Unknown Album";
            const string variousArtists = "Various Artists";

            if (albumModel != null)
            {
                artistName = string.IsNullOrEmpty(albumModel.ArtistName) ? variousArtists : albumModel.ArtistName;
                albumName = string.IsNullOrEmpty(albumModel.Name) ? unknownAlbum : albumModel.Name;
            }
            else
            {
                artistName = variousArtists;
                albumName = unknownAlbum;
            }
        }

        /// <summary>
        /// trackModel itself must not be null, since it is read without a check. Artist and album
        /// come from the track's Album, so a track without an album reports "Various Artists" and
        /// "Unknown Album".
        /// </summary>
        private static void ValidateNames(out string artistName, out string albumName, out string trackName, Track trackModel)
        {
            const string unknownAlbum = "Unknown Album";
            const string variousArtists = "Various Artists";
            const string unknownTrack = "Unknown Track";

            if (trackModel.Album != null)
            {
                if (string.IsNullOrEmpty(trackModel.Album.ArtistName))
                {
                    artistName = variousArtists;
                }
                else
                {
                    artistName = trackModel.Album.ArtistName;
                }

                if (string.IsNullOrEmpty(trackModel.Album.Name))
                {
                    albumName = unknownAlbum;
                }
                else
                {
                    albumName = trackModel.Album.Name;
                }
            }
            else
            {
                artistName = variousArtists;
                albumName = unknownAlbum;
            }

            // The track name falls back on its own, whichever album branch ran.
            if (string.IsNullOrEmpty(trackModel.Name))
            {
                trackName = unknownTrack;
            }
            else
            {
                trackName = trackModel.Name;
            }
        }
    }
}
