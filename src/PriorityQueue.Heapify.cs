using System;

public partial class PriorityQueue<TElement, TPriority> where TPriority : IComparable<TPriority>
{
    // Moves the element at index toward the root while its priority is lower than its parent's.
    private void HeapifyUp(int index) {
        while (index > 0) {
            int parent = (index - 1) / 2;
            if (heap[index].priority.CompareTo(heap[parent].priority) >= 0)
                break;
            Swap(index, parent);
            index = parent;
        }
    }

    // Moves the element at index toward the leaves while a child has a lower priority.
    private void HeapifyDown(int index) {
        while (true) {
            int smallest = index;
            int left = 2 * index + 1;
            int right = left + 1;
            if (left < heap.Count && heap[left].priority.CompareTo(heap[smallest].priority) < 0)
                smallest = left;
            if (right < heap.Count && heap[right].priority.CompareTo(heap[smallest].priority) < 0)
                smallest = right;
            if (smallest == index)
                break;
            Swap(index, smallest);
            index = smallest;
        }
    }
}
