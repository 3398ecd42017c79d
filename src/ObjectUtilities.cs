/*
 * Small helpers for creating new GUIDs and comparing lists while ignoring order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ObjectUtilities
{
    public static Guid GenerateUniqueID()
    {
        return Guid.NewGuid();
    }

    /// <summary>
    /// Compares the lists as sets, so repeats are ignored: [a, a, b] equals [b, a]. A null list
    /// throws from the HashSet constructor.
    /// </summary>
    public static bool ListsAreEqualIgnoreOrder<T>(List<T> list1, List<T> list2)
    {
        // Convert lists to sets
        var set1 = new HashSet<T>(list1);
        var set2 = new HashSet<T>(list2);

        // Compare sets
        return set1.SetEquals(set2);
    }
}
