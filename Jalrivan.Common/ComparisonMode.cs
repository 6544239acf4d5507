namespace Jalrivan.Common
{
    /// <summary>
    /// Names the comparison modes of ComparisonUtils.DeepEqualsSlow.
    /// </summary>
    public enum ComparisonMode
    {
        SystemJson,
        NewtonsoftJson,
        CompareNetObjects,
        Equals
    }
}
