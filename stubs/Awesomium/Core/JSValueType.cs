// Stand-in for the Awesomium browser engine (Awesomium.Core): the kinds of a JavaScript value.
namespace Awesomium.Core
{
    /// <summary>
    /// The type of a <see cref="JSValue"/>.
    /// </summary>
    public enum JSValueType
    {
        Null,
        Boolean,
        Integer,
        Double,
        String
    }
}
