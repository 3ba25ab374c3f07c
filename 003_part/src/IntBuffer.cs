/*
 * Holds a growable list of ints starting at 16 slots: Add doubles the storage when full and
 * returns the new item's index, and ToArray copies only the used part.
 */
using System;

internal class IntBuffer
{
	private int[] items;

	private int count;

	public int Count => count;

	public int this[int index] => items[index];

	public IntBuffer()
	{
		items = new int[16];
	}

	public int Add(int value)
	{
		if (count == items.Length)
		{
			int[] grown = new int[count * 2];
			Array.Copy(items, 0, grown, 0, count);
			items = grown;
		}
		items[count] = value;
		return count++;
	}

	public int[] ToArray()
	{
		int[] array = new int[count];
		Array.Copy(items, 0, array, 0, count);
		return array;
	}
}
