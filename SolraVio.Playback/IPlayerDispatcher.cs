/*
 * Declares one playback contract that joins track and basic playing with settable collections of
 * token players and searchers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SolraVio.Interface;

namespace SolraVio.Playback
{
    public interface IPlayerDispatcher : IMultiVersionTrackPlayer, ITrackPlayer, IPlayer, INotifyPropertyChanged
    {
        IDictionary<Object, ITrackTokenPlayer> Players { get; set; } 
        IList<ISearcher> ContentSearchers { get; set; } 
        /// <summary>
        /// Read-only, unlike the two settable collections above.
        /// </summary>
        ITrackTokenPlayer CurrentPlayer { get; }
    }
}
