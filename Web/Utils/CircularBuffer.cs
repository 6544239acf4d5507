/*
 * Keeps items in a fixed-size ring inside one array. Put writes at RollingTail and advances it,
 * Get and Skip read from Head and advance it, and Size counts the live items between them; both
 * indices wrap to zero at Capacity. With AllowOverwrite set, putting into a full buffer overwrites
 * the oldest items and moves Head forward; without it, a put that would exceed Capacity throws.
 * Enumeration, Contains, CopyTo and the Peek methods read oldest-first from Head without removing
 * anything. Changing Capacity repacks the items so they start at index zero. No method takes a
 * lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Web.Utils;

public class CircularBuffer<T> : ICollection<T>, ICollection
{
    public CircularBuffer(int capacity) : this(capacity, true)
    {
    }

    public CircularBuffer(int capacity, bool allowOverwrite)
    {
        if (capacity < 0)
            throw new ArgumentException("The buffer capacity must be greater than or equal to zero.", "capacity");

        buffer = new T[capacity];
        Capacity = capacity;
        Size = 0;
        Head = 0;
        RollingTail = 0;
        AllowOverwrite = allowOverwrite;
    }

    public bool AllowOverwrite { get; set; }


    public int Capacity
    {
        get => capacity;
        // Items are copied oldest-first by CopyTo before the capacity field changes, so the copy
        // still wraps at the old Capacity. Because RollingTail wraps on reaching Capacity, a new
        // capacity equal to Size puts the tail back at 0; for example, Size 3 resized to capacity
        // 3 gives Head 0 and tail 0.
        set
        {
            if (value != capacity)
            {
                if (value < Size)
                {
                    throw new ArgumentOutOfRangeException("value", value,
                        "The new capacity must be greater than or equal to the buffer size.");
                }

                var dst = new T[value];
                if (Size > 0)
                {
                    CopyTo(dst);
                }

                buffer = dst;
                capacity = value;
                // The items now start at index zero of the new array.
                Head = 0;
                RollingTail = Size;
            }
        }
    }

    /// <summary>
    ///     Gets the minimum virtual buffer index of items already put into the buffer.
    /// </summary>
    public int Head { get; protected set; }


    public virtual bool IsEmpty => Size == 0;


    /// <summary>
    /// IsFull is never true while AllowOverwrite is set, because Put then overwrites instead of
    /// failing.
    /// </summary>
    public virtual bool IsFull => !AllowOverwrite && Size == Capacity;

    public int Size { get; protected set; }

    /// <summary>
    /// Slot the next Put writes to; the setter turns any value at or past Capacity into 0, so
    /// callers can simply increment it.
    /// </summary>
    public int RollingTail
    {
        get => rollingTail;
        protected set
        {
            if (value >= Capacity)
            {
                rollingTail = 0;
            }
            else
            {
                rollingTail = value;
            }
        }
    }

    public void Clear()
    {
        Size = 0;
        Head = 0;
        RollingTail = 0;
        buffer = new T[Capacity];
    }

    /// <summary>
    /// Walks the Size live items from Head, wrapping at Capacity. A null item matches a stored
    /// null; otherwise the default equality comparer decides, and the first match ends the search.
    /// </summary>
    public bool Contains(T item)
    {
        var bufferIndex = Head;
        var comparer = EqualityComparer<T>.Default;
        var isContain = false;
        for (var count = 0; count < Size; count++, bufferIndex++)
        {
            if (bufferIndex == Capacity)
            {
                bufferIndex = 0;
            }

            if (item == null && buffer[bufferIndex] == null || buffer[bufferIndex] != null &&
                comparer.Equals(buffer[bufferIndex], item))
            {
                isContain = true;
                break;
            }
        }

        return isContain;
    }

    public void CopyTo(T[] array)
    {
        CopyTo(array, 0);
    }


    /// <summary>
    /// Copies as many items as fit after arrayIndex, oldest first, without removing them; for
    /// example, Size 5 into a 3-slot array at index 1 copies 2.
    /// </summary>
    public void CopyTo(T[] array, int arrayIndex)
    {
        CopyTo(Head, array, arrayIndex, Math.Min(Size, array.Length - arrayIndex));
    }

    /// <summary>
    /// index is a raw array slot, not an offset from Head, and the walk wraps once at Capacity;
    /// Head does not move.
    /// </summary>
    public virtual void CopyTo(int index, T[] array, int arrayIndex, int count)
    {
        if (count > Size)
            throw new ArgumentOutOfRangeException(nameof(count), count, "The read count cannot be greater than the buffer size.");

        var bufferIndex = index;
        for (var i = 0; i < count; i++, bufferIndex++, arrayIndex++)
        {
            if (bufferIndex == Capacity)
            {
                bufferIndex = 0;
            }
            
            array[arrayIndex] = buffer[bufferIndex];
        }
    }

    public T[] Get(int count)
    {
        var dst = new T[count];
        Get(dst);
        return dst;
    }

    public int Get(T[] array)
    {
        return Get(array, 0, array.Length);
    }


    /// <summary>
    /// Removes up to count items, oldest first, and returns how many it took. The loop increments
    /// Head after the last copy, so Head can end equal to Capacity and is wrapped after the loop;
    /// for example, Capacity 4, Head 2, taking 2 leaves Head at 4, then 0.
    /// </summary>
    public virtual int Get(T[] array, int arrayIndex, int count)
    {
        var realCount = Math.Min(count, Size);

        var dstOffset = arrayIndex;
        for (var i = 0; i < realCount; i++, Head++, dstOffset++)
        {
            if (Head == Capacity)
            {
                Head = 0;
            }

            array[dstOffset] = buffer[Head];
        }

        if (Head == Capacity)
        {
            Head = 0;
        }

        Size -= realCount;
        return realCount;
    }

    public virtual T Get()
    {
        if (IsEmpty)
            throw new InvalidOperationException("The buffer is empty.");

        var item = buffer[Head];

        if (++Head == Capacity)
            Head = 0;
        Size--;

        return item;
    }

    /// <summary>
    /// The copy has the same Capacity and overwrite setting; at most Size items pass the filter, so
    /// the Put fits and keeps their order.
    /// </summary>
    public CircularBuffer<T> CopyWhere(Func<T, bool> condition)
    {
        var newCircularBuffer = new CircularBuffer<T>(Capacity, AllowOverwrite);

        var filteredArray = this.Where(condition).ToArray();
        newCircularBuffer.Put(filteredArray);
        return newCircularBuffer;
    }


    /// <summary>
    /// Reads the array at each step rather than taking a snapshot.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
        for (int bufferIndex = Head, i = 0; i < Size; i++, bufferIndex++)
        {
            if (bufferIndex == Capacity)
            {
                bufferIndex = 0;
            }

            yield return buffer[bufferIndex];
        }
    }

    public virtual T Peek()
    {
        if (IsEmpty)
            throw new InvalidOperationException("The buffer is empty.");

        return buffer[Head];
    }

    /// <summary>
    /// Returns a count-length array holding the oldest min(count, Size) items; any remaining slots
    /// keep T's default value.
    /// </summary>
    public virtual T[] Peek(int count)
    {
        if (IsEmpty)
            throw new InvalidOperationException("The buffer is empty.");

        var dst = new T[count];
        CopyTo(dst);
        return dst;
    }

    /// <summary>
    /// The newest item sits just before RollingTail, so a tail of 0 means it is in the last slot,
    /// Capacity - 1.
    /// </summary>
    public virtual T PeekLast()
    {
        if (IsEmpty)
            throw new InvalidOperationException("The buffer is empty.");
        int bufferIndex;
        if (RollingTail == 0)
        {
            bufferIndex = Capacity - 1;
        }
        else
        {
            bufferIndex = RollingTail - 1;
        }

        return buffer[bufferIndex];
    }

    public int Put(T[] array)
    {
        return Put(array, 0, array.Length);
    }


    /// <summary>
    /// Writes count items from RollingTail, wrapping through its setter; without overwrite an
    /// oversized put throws before writing anything. Example: Capacity 4, Size 3, Head 0, tail 3;
    /// putting 2 writes slots 3 and 0, leaves tail 1, sets Head 1 and Size 4, so reading order is
    /// slots 1, 2, 3, 0.
    /// </summary>
    public virtual int Put(T[] array, int arrayIndex, int count)
    {
        if (!AllowOverwrite && count > Capacity - Size)
            throw new InvalidOperationException("The buffer does not have sufficient capacity to put new items.");

        var srcOffset = arrayIndex;
        for (var i = 0; i < count; i++, RollingTail++, srcOffset++)
        {
            buffer[RollingTail] = array[srcOffset];
        }

        if (Size + count > Capacity)
        {
            // Overwritten: the oldest item now sits at the tail position
            Head = RollingTail;
        }

        Size = Math.Min(Size + count, Capacity);
        return count;
    }

    /// <summary>
    /// If the buffer was already full, which can happen only with overwrite, Head advances one slot
    /// to drop the oldest item and Size stays at Capacity.
    /// </summary>
    public virtual void Put(T item)
    {
        if (!AllowOverwrite && Size == Capacity)
            throw new InvalidOperationException("The buffer does not have sufficient capacity to put new items.");

        buffer[RollingTail++] = item;
        if (Size == Capacity)
        {
            // Full capacity - overwrite
            Head++;
            if (Head >= Capacity)
                Head -= Capacity;
        }


        if (Size != Capacity)
            Size++;
    }

    /// <summary>
    /// count is capped at Size and Head is below Capacity, so a single subtraction is enough to
    /// wrap Head.
    /// </summary>
    public void Skip(int count)
    {
        count = Math.Min(count, Size);
        Head += count;
        if (Head >= Capacity)
            Head -= Capacity;
        Size -= count;
    }

    public T[] ToArray()
    {
        var dst = new T[Size];
        CopyTo(dst);
        return dst;
    }


    int ICollection.Count => Size;

    bool ICollection.IsSynchronized => false;

    /// <summary>
    /// CompareExchange makes concurrent first callers all receive the same object.
    /// </summary>
    object ICollection.SyncRoot
    {
        get
        {
            if (syncRoot == null)
                Interlocked.CompareExchange(ref syncRoot, new object(), null);
            return syncRoot;
        }
    }

    /// <summary>
    /// The cast throws unless the array really is a T[].
    /// </summary>
    void ICollection.CopyTo(Array array, int arrayIndex)
    {
        CopyTo((T[])array, arrayIndex);
    }

    int ICollection<T>.Count => Size;

    bool ICollection<T>.IsReadOnly => false;

    /// <summary>
    /// Goes through Put, so it overwrites or throws exactly as Put does.
    /// </summary>
    void ICollection<T>.Add(T item)
    {
        Put(item);
    }

    bool ICollection<T>.Remove(T item)
    {
        throw new NotSupportedException("Cannot remove items from collection.");
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        return GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
    
    
    /// <summary>
    /// Live items are the Size slots starting at Head, wrapping at the array's end.
    /// </summary>
    private T[] buffer;
    private int capacity;
    private object syncRoot;
    private int rollingTail;
}
