namespace SolraVio.PlaylistSync.RemoteObjects
{
    using System;

    /// <summary>
    /// Проверяет удаленный объект. Проверяет его на соответствие указанному id.
    /// В случае, если объект имеет подчиненные объекты - производит проверку
    /// на соответствие подчиненных объектов.
    /// </summary>
    public class ObjectQuery
    {
        #region Private Fields

        private IRemoteObjectList _iRemoteList;

        #endregion Private Fields

        /// <summary>
        /// Конструктор
        /// </summary>
        public ObjectQuery(IRemoteObjectList iRemoteList)
        {
            if (iRemoteList == null)
            {
                // Rejecting null here lets DoQuery read remoteList.Id without a check.
                throw new ArgumentNullException();
            }
            _iRemoteList = iRemoteList;
        }

        #region Public Methods

        /// <summary>
        /// Запрашивает удаленный объект на соответствие id.
        /// </summary>
        /// <param name="id">Id искомого объекта</param>
        /// <returns>Объект с указанным id или null, если объекта с таким id нет</returns>
        public IRemoteObject QueryObject(Guid id)
        {
            return DoQuery(_iRemoteList, id);
        }

        #endregion Public Methods

        #region Private Methods

        private IRemoteObject DoQuery(IRemoteObjectList remoteList, Guid id)
        {
            //Если искомый объект - сам список
            if (remoteList.Id == id)
            {
                return remoteList;
            }

            // Direct children are checked before any descent, so a match at this level wins over
            // one nested deeper.
            IRemoteObject remoteObject = remoteList.GetItem(id);

            //Если объект не найден
            if (remoteObject == null)
            {
                //Запрашиваем подчиненные объекты
                var items = remoteList.GetItems();

                foreach (var item in items)
                {
                    IRemoteObjectList iRemoteList = item as IRemoteObjectList;

                    if (iRemoteList != null)
                    {
                        // Depth-first: each sublist is searched in full, including its own id,
                        // before the next sibling is tried.
                        remoteObject = DoQuery(iRemoteList, id);
                        if (remoteObject != null)
                        {
                            // Stop at the first hit in the order GetItems returns, so if an id
                            // occurs twice, the earlier branch wins.
                            break;
                        }
                    }
                }
            }
            // Null when neither this list, its direct items nor any nested list holds the id.
            return remoteObject;
        }
        #endregion Private Methods
    }
}
