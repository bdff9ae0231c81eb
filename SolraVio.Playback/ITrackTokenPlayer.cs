using System.ComponentModel;
using SolraVio.Interface;
using TrackToken = SolraVio.Interface.ITrackToken;

namespace SolraVio.Playback
{
    /// <summary>
    /// Абстрагирует <see cref="ITrackToken"/> в плеере для прокручивания и проигрывания
    /// </summary>
    public interface ITrackTokenPlayer: IPlayer, INotifyPropertyChanged
    {
        /// <summary>
        /// Prepares playback from a token instead of a Track; a slow load keeps IsInitialization
        /// true until it completes.
        /// </summary>
        void Initialize(TrackToken trackToken);
        /// <summary>
        /// Clears the loaded token; the player needs a new Initialize call before it can play
        /// again.
        /// </summary>
        void Reset();
        /// <summary>
        /// Должна использоваться плеером в случае, когда длительность загрузки трека было слишком велика
        /// </summary>
        bool IsInitialization { get; }
        /// <summary>
        /// Принимает значение <code>true</code>, только если инициализация была выполена.
        /// </summary>
        bool IsInitialized { get; }
    }
}
