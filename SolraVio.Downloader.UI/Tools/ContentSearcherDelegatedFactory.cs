using System;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.UI.Tools
{
    /// <summary>
    /// A content searcher factory that calls a delegate for each searcher.
    /// </summary>
    public class ContentSearcherDelegatedFactory : IContentSearcherFactory
    {
        #region Fields

        private readonly Func<IContentSearcher> _create;

        #endregion

        #region Constructors

        /// <summary>
        /// A factory whose searchers come from create.
        /// </summary>
        public ContentSearcherDelegatedFactory(Func<IContentSearcher> create)
        {
            if (create == null)
            {
                throw new ArgumentNullException("create");
            }

            _create = create;
        }

        #endregion

        #region IContentSearcherFactory Members

        /// <summary>
        /// The searcher the delegate gives.
        /// </summary>
        public IContentSearcher Create()
        {
            return _create();
        }

        #endregion
    }
}
