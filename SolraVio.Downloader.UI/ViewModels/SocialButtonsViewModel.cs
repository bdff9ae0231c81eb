/*
 * Provides an advertising page that always asks to be shown and offers two social commands. One
 * command opens a fixed Facebook page. The other opens a prefilled tweet link chosen at random
 * from resource strings. Each command is created on first read and then reused. If a link fails to
 * open, the command logs a warning and still sends its analytics event. Show and UnShow do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Input;
using Common.Advertising.Pages.ViewModel;
using SolraVio.Downloader.SCollector.GoogleAnalytics;
using SolraVio.Downloader.UI.Tools;
using NLog;


namespace SolraVio.Downloader.UI.ViewModels
{
    public class SocialButtonsViewModel : IAdvertisingPage
    {
        private readonly IBoomAnalyticsSender _analyticsSender;
        private DelegateCommand _twitterCommand;
        private DelegateCommand _facebookCommand;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each entry is passed directly to Process.Start, so each resource must hold a link the
        /// shell can open.
        /// </summary>
        private static readonly List<String> YoutubeMp3ConverterTwits = new List<String>()
            {
                SolraVio_Downloader_UI.MsgTwitterYoutubeMP3Converter1,
                SolraVio_Downloader_UI.MsgTwitterYoutubeMP3Converter2,
                SolraVio_Downloader_UI.MsgTwitterYoutubeMP3Converter3,
                SolraVio_Downloader_UI.MsgTwitterYoutubeMP3Converter4,
                SolraVio_Downloader_UI.MsgTwitterYoutubeMP3Converter5,
            };

        #region Constructors

        public SocialButtonsViewModel(IBoomAnalyticsSender analyticsSender)
        {
            _analyticsSender = analyticsSender;
        }

        #endregion

        #region IAdvertisingPage Member

        public bool NeedToShow()
        {
            return true;
        }

        public void Show()
        {
        }

        public void UnShow()
        {
        }

        public event EventHandler UpdateAdvertising;

        #endregion
 
        public ICommand OpenFacebookCommand
        {
            get
            {
                return _facebookCommand ?? (_facebookCommand = new DelegateCommand(OpenFacebook));
            }
        }

        public ICommand OpenTwitterCommand
        {
            get
            {
                return _twitterCommand ?? (_twitterCommand = new DelegateCommand(OpenTwitter));
            }
        }

        private void OpenFacebook()
        {
            try
            {
                Process.Start("http://www.facebook.com/ExampleMusicApp");
            }
            catch(Exception ex)
            {
                Logger.WarnException("Cannot open Facebook page", ex);
            }

            // Sent after the try/catch, so the event is recorded even when the page failed to
            // open.
            _analyticsSender.SendEventFacebookedOnMainView();
        }
        private void OpenTwitter()
        {
            try
            {
                    var rnd = new Random();
                    // The upper bound of Next is exclusive, so with five entries the index runs
                    // from 0 to 4.
                    var rndTwitt = rnd.Next(0, YoutubeMp3ConverterTwits.Count);
                    Process.Start(YoutubeMp3ConverterTwits[rndTwitt]);
            }
            catch (Exception ex)
            {
                Logger.WarnException("Cannot open Twitter page", ex);
            }

            _analyticsSender.SendEventTwittedOnMainView();
        }
    }
}
