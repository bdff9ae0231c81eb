/*
 * Contract for playing one IContentInfo. Initialize takes the content, and IsInitialization and
 * IsInitialized report that phase. Play, Pause, Seek and Stop control playback. Position,
 * Duration, Downloaded, buffering state and Volume are exposed, and failures go to ErrorOccured.
 */
using System;
using System.ComponentModel;

namespace SolraVio.Downloader.PluginCommons {

  public interface IContentPlayer : INotifyPropertyChanged {
    void Initialize(IContentInfo contentInfo);
    void Reset();

    bool IsInitialization { get; }
    bool IsInitialized { get; }

    void Play();
    void Pause();
    void Seek(TimeSpan position);
    void Stop();

    bool IsPlayed { get; }
    bool IsFinished { get; }
    bool IsBuffering { get; }

    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    TimeSpan Downloaded { get; }

    double Volume { get; set; }

    IContentInfo CurrentContentInfo { get; }
    
    event GenericEventHandler<Exception> ErrorOccured;
  }
}
