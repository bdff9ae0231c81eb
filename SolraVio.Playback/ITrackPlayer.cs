using System.ComponentModel;
using SolraVio.Interface;

namespace SolraVio.Playback
{
    /// <summary>
    /// Абстрагирует <see cref="Track"/> в плеере для прокручивания и проигрывания
    /// </summary>
    public interface ITrackPlayer: IPlayer, INotifyPropertyChanged
    {
        /// <summary>
        /// Must run before Play; while it runs IsInitialization is true, and IsInitialized becomes
        /// true only once it has completed.
        /// </summary>
        void Initialize(Track nativeTrack);
        /// <summary>
        /// Returns the player to its uninitialized state, so Initialize must be called again before
        /// playing.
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
        /// <summary>
        /// The track passed to the last Initialize call.
        /// </summary>
        Track PlayedTrack { get; }
    }
}
