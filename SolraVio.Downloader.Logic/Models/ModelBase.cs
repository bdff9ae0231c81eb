using System.ComponentModel;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.Logic.Models
{
    /// <summary>
    /// Base of the models the views bind to: reports property changes.
    /// </summary>
    public abstract class ModelBase : INotifyPropertyChanged
    {
        #region Events

        /// <summary>
        /// Raised after a property has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        /// <summary>
        /// Tells the listeners that the named property has changed.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            EventsHelper.Raise(PropertyChanged, this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
