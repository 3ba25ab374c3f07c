/*
 * Growable int list that holds RunLengthEncode's output. It starts with room for 16 items and
 * doubles its array when full. ToArray copies out only the Count items added.
 */
using System;

internal class IntList
{
    private int[] _items;
    private int _count;

    public int Count => _count;

    public int this[int index] => _items[index];

    public IntList()
    {
        _items = new int[16];
    }

    public int Add(int value)
    {
        if (_count == _items.Length)
        {
            var grown = new int[_count * 2];
            Array.Copy(_items, 0, grown, 0, _count);
            _items = grown;
        }

        _items[_count] = value;
        return _count++;
    }

    public int[] ToArray()
    {
        var result = new int[_count];
        Array.Copy(_items, 0, result, 0, _count);
        return result;
    }
}
