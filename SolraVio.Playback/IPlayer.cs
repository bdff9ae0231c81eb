using System;
using System.ComponentModel;
using EventHandler = System.EventHandler;
using Thread = System.Threading.Thread;

namespace SolraVio.Playback
{
    /// <summary>
    /// Абстрагирует прокручиваниеи проигрывание
    /// </summary>
    public interface IPlayer: INotifyPropertyChanged
    {
        /// <summary>
        /// Starts or resumes playback; IsPlayed and IsFinished report the result, and listeners
        /// learn of changes through PropertyChanged.
        /// </summary>
        void Play();
        /// <summary>
        /// Pausing keeps Position, so a later Play continues from the same point.
        /// </summary>
        void Pause();
        /// <param name="position">Позиция, относительно начала, на которую</param>
        void Seek(TimeSpan position);
        /// <summary>
        /// Unlike Pause, Stop ends playback; the position after Stop is left to the implementation.
        /// </summary>
        void Stop();
        /// <summary>
        /// Изменяемое свойство, может меняться в результате исполнения методов плеера или иных внешних медиаплатформенных воздействий
        /// </summary>
        bool IsPlayed { get; }
        /// <summary>
        /// Изменяемое свойство, может меняться в результате исполнения методов плеера или иных внешних медиаплатформенных воздействий
        /// </summary>
        bool IsFinished { get; }
        /// <summary>
        /// Значение свойства меняется асинхронно в отдельном потоке <see cref="Thread"/>
        /// </summary>
        TimeSpan Position { get; }
        /// <summary>
        /// Определяет полное время проигрывания с соответствии с типом внутреннего представления воспроизведения
        /// </summary>
        TimeSpan Duration { get; }
        /// <summary>
        /// Определяет загруженность с соответствии с типом внутреннего представления воспроизведения
        /// </summary>
        TimeSpan Downloaded { get; }
        /// <summary>
        /// Значение варьируется от 0 до 100
        /// </summary>
        double Volume { get; set; }
        /// <summary>
        /// Указывает, что в процессе возроизведения возникла ошибка
        /// </summary>
        event EventHandler ErrorOccured;
    }
}
