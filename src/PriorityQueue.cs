/*
 * Stores element–priority pairs in a list laid out as a binary heap, with index 0 as the front
 * that Peek and Dequeue return. Enqueue appends and sifts up, and Dequeue moves the last entry to
 * the root and sifts down. ChangePriority sifts up when the priority drops, so smaller priorities
 * sit nearer the root. Lookups by predicate or by string are linear scans over the list.
 */
using System;
using System.Collections.Generic;

public partial class PriorityQueue<TElement, TPriority> where TPriority : IComparable<TPriority>
{
    private List<(TElement element, TPriority priority)> heap;
    public int Count => heap.Count;

    public PriorityQueue() {
        heap = new List<(TElement element, TPriority priority)>();
    }

    public void Enqueue(TElement element, TPriority priority) {
        heap.Add((element, priority));
        HeapifyUp(heap.Count - 1);
    }

    public void EmptyQueue() {
        heap.Clear();
    }

    public TElement Dequeue() {
        if (heap.Count == 0)
            throw new InvalidOperationException("The priority queue is empty.");

        TElement frontItem = heap[0].element;
        // Filling the root with the last entry keeps the list contiguous. The sift-down is skipped
        // when the removed entry was the only one, since index 0 then no longer exists.
        heap[0] = heap[heap.Count - 1];
        heap.RemoveAt(heap.Count - 1);

        if (heap.Count > 0)
            HeapifyDown(0);

        return frontItem;
    }

    public TElement Peek() {
        if (heap.Count == 0)
            throw new InvalidOperationException("The priority queue is empty.");

        return heap[0].element;
    }

    public void ChangePriority(Func<TElement, bool> predicate, TPriority newPriority) {
        // Only the first match in list order changes; any other matches keep their priorities.
        int index = heap.FindIndex(x => predicate(x.element));
        if (index == -1)
            throw new InvalidOperationException("Element not found in the priority queue.");

        var originalPriority = heap[index].priority;
        heap[index] = (heap[index].element, newPriority);

        // An equal priority takes the HeapifyDown branch.
        if (newPriority.CompareTo(originalPriority) < 0) // lower number, higher priority
        {
            HeapifyUp(index);
        }
        else
        {
            HeapifyDown(index);
        }
    }

    public bool Exists(Func<TElement, bool> predicate) {
        return heap.Exists(x => predicate(x.element));
    }

    public bool Exists(string element) {
        // The type argument is checked at run time, and any element type other than string throws
        // before any scanning.
        if (typeof(TElement) != typeof(string))
            throw new InvalidOperationException("This method can only be used with a priority queue of strings.");

        return heap.Exists(x => x.element.Equals(element));
    }

    private void Swap(int i, int j) {
        var temp = heap[i];
        heap[i] = heap[j];
        heap[j] = temp;
    }
}
