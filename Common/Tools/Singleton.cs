namespace Common.Tools
{
    /// <summary>
    /// One shared instance of a type, made on first use.
    /// </summary>
    public static class Singleton<T> where T : class, new()
    {
        #region Fields

        private static readonly object _lock = new object();
        private static T _instance;

        #endregion

        #region Properties

        /// <summary>
        /// The shared instance.
        /// </summary>
        public static T Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new T();
                    }
                    return _instance;
                }
            }
        }

        #endregion
    }
}
