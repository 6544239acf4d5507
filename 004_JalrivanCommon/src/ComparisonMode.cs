namespace Jalrivan.Common
{
    /// <summary>
    /// Names the three comparison modes; this file defines no behaviour for them.
    /// </summary>
    public enum ComparisonMode
    {
        SystemJson,
        NewtonsoftJson,
        CompareNetObjects
    }
}
