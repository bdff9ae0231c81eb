using System;

namespace SolraVio.Downloader.UI.Annotations
{
    /// <summary>
    /// Marks a parameter, field or result that is never null. It is a note for readers and code
    /// analysis only; nothing checks it at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
