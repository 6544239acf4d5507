/*
 * Declares an empty marker attribute; with no AttributeUsage, it can be placed on any target.
 */
using System;

namespace Jalrivan.Common
{
    public class NotImplementedAttribute : Attribute
    {
    }
}
