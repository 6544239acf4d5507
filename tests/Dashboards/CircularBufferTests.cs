using Web.Utils;
using Xunit;

namespace Jalrivan.Tests.Dashboards;

public class CircularBufferTests
{
    private static CircularBuffer<int> Filled(int capacity, params int[] items)
    {
        var buffer = new CircularBuffer<int>(capacity);
        buffer.Put(items);
        return buffer;
    }

    [Fact]
    public void AResizedBufferKeepsItsOrderForReadsAndWrites()
    {
        var buffer = Filled(4, 1, 2, 3);
        buffer.Get();
        buffer.Capacity = 5;
        buffer.Put(4);

        Assert.Equal(new[] { 2, 3, 4 }, buffer.ToArray());
        Assert.Equal((2, 4), (buffer.Get(), buffer.PeekLast()));
    }

    [Fact]
    public void SkippedItemsAreGone()
    {
        var buffer = Filled(4, 1, 2, 3);
        buffer.Skip(2);

        Assert.Equal(new[] { 3 }, buffer.ToArray());
    }

    [Fact]
    public void PeekLastGivesTheLastItemPutAfterTheTailWrapped()
    {
        var buffer = Filled(4, 1, 2, 3);
        buffer.Get();
        buffer.Put(4);

        Assert.Equal(4, buffer.PeekLast());
    }
}
