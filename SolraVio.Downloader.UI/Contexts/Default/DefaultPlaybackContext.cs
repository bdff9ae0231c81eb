/*
 * Creates the track player: one SleeperPlayer is registered under three source keys and passed,
 * together with the content load controller, to a TrackPlayer. Disposal releases the shared
 * SleeperPlayer first and then the TrackPlayer.
 */
using System;
using System.Collections.Generic;
using SolraVio.Downloader.Logic.Playback;
using SolraVio.Downloader.Logic.Playback.Base;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.Playback;

namespace SolraVio.Downloader.UI.Contexts.Default
{
    internal class DefaultPlaybackContext : IPlaybackContext
    {
        #region Constants
        private const int ActiveContentSearchersMax = 1;
        #endregion

        #region Fields
        /// <summary>
        /// The one instance shared by every key, kept so Dispose can release it directly.
        /// </summary>
        private SleeperPlayer _player;
        #endregion
        #region Constructors
        public DefaultPlaybackContext(IContentLoadController contentLoadController)
        {
            InitializeContext(contentLoadController);
        }
        #endregion
        #region Implementation of IPlaybackContext
        public ITrackPlayer Player { get; private set; }
        #endregion
        #region Methods
        private void InitializeContext(IContentLoadController contentLoadController)
        {
            var constPlayer = GetPlayers();
            // A null or empty player map stops construction with ContextInitializationException
            // naming this context.
            if(constPlayer == null || constPlayer.Count == 0)
            {
                throw new ContextInitializationException("DefaultPlaybackContext", "Players not found");
            }
            Player = new TrackPlayer(constPlayer, contentLoadController);
        }

        /// <summary>
        /// The same instance sits under every key, so vk.com, youtube.com and history sources all
        /// play through one player.
        /// </summary>
        private Dictionary<object, IContentPlayer> GetPlayers()
        {
            var players = new Dictionary<object, IContentPlayer>();
            _player = new SleeperPlayer();
            players.Add("vk.com", _player);
            players.Add("youtube.com", _player);
            players.Add("HistoryStorageProvider", _player);
            return players;
        }
        #endregion

        #region Implementation of IDisposable
        public void Dispose()
        {
            if(_player != null)
            {
                _player.Dispose();
                _player = null;
            }
            // Only a TrackPlayer is disposed here; Player is not cleared afterwards.
            var player = Player as TrackPlayer;
            if(player != null)
            {
                player.Dispose();
            }

            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
