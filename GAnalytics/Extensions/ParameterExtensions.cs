using System.Collections.Generic;
using System.Linq;
using GAnalytics.Parameters;

namespace GAnalytics.Extensions
{
    /// <summary>
    /// Joins parameters into one hit.
    /// </summary>
    public static class ParameterExtensions
    {
        /// <summary>
        /// One parameter holding the fields of the first, then those of the second.
        /// </summary>
        public static IParameter Add(this IParameter first, IParameter second)
        {
            return new JoinedParameter(first, second);
        }

        private class JoinedParameter : IParameter
        {
            private readonly IParameter _first;
            private readonly IParameter _second;

            public JoinedParameter(IParameter first, IParameter second)
            {
                _first = first;
                _second = second;
            }

            public IEnumerable<KeyValuePair<string, string>> Fields
            {
                get { return _first.Fields.Concat(_second.Fields); }
            }
        }
    }
}
