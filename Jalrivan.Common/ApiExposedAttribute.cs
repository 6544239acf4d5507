using System;

namespace Jalrivan.Common
{
    /// <summary>
    /// Marks a type whose shape is part of the public API, so its members must not be renamed or
    /// reordered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Struct | AttributeTargets.Interface)]
    public class ApiExposedAttribute : Attribute
    {
    }
}
