using System.Data.Common;

namespace SolraVio.Tools
{
    /// <summary>
    /// Helpers for building database commands.
    /// </summary>
    public static class DbCommandExtensions
    {
        #region Methods

        /// <summary>
        /// Adds a positional parameter holding the value; parameters take the command's
        /// placeholders in the order they are added.
        /// </summary>
        public static void AddParameter(this DbCommand command, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        #endregion
    }
}
