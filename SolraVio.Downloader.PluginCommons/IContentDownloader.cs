/*
 * Contract for one controllable content download. Callers drive it with Start, Stop, Pause and
 * Resume, and read its rate, progress, transferred amount, time left and ContentDownloaderState.
 * Finished hands back the downloader itself, and ErrorOccured hands back the exception.
 */
using System;
using System.ComponentModel;

namespace SolraVio.Downloader.PluginCommons {
  public enum ContentDownloaderState {
    Initial,
    Working,
    Paused,
    Finished,
    FinishedWithError,
    Canceled
  };

  public interface IContentDownloader : INotifyPropertyChanged {
    void Start();
    void Stop();
    void Pause();
    void Resume();

    double Rate { get; }
    double Progress { get; }
    long Transfered { get; }
    TimeSpan Left { get; }

    long FileSize { get; set; }
    bool IsQueued { get; set; }

    ContentDownloaderState State { get; }

    event GenericEventHandler<IContentDownloader> Finished;
    event GenericEventHandler<Exception> ErrorOccured;
  }
}
