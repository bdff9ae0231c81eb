using System;

namespace SolraVio.Downloader.Logic.Annotations
{
    /// <summary>
    /// Marks a parameter, field or return value whose value may be null (a code-analysis hint; it
    /// changes nothing at run time).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Delegate | AttributeTargets.Field)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}
