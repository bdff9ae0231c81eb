/*
 * Chooses the player by looking up the content's ProviderId in a dictionary supplied at
 * construction. The dictionary is held by reference, so later changes by the caller affect
 * selection.
 */
using System;
using System.Collections.Generic;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.Playback
{
    public class PlayerSelector : BasePlayerSelector
    {
        private Dictionary<object, IContentPlayer> _players;

        public PlayerSelector(Dictionary<object, IContentPlayer> players)
        {
            _players = players;
        }

        /// <summary>
        /// Throws when no player is registered for the provider, which aborts Initialize before the
        /// current player is reset.
        /// </summary>
        protected override IContentPlayer SelectPlayer(IContentInfo contentInfo)
        {
            IContentPlayer player;
            if (!this.Players.TryGetValue(contentInfo.ProviderId, out player))
            {
                throw new Exception("The playback for " + contentInfo.ProviderId + " is not supported");
            }

            return player;
        }

        public IDictionary<object, IContentPlayer> Players
        {
            get
            {
                return _players;
            }
        }
    }
}
