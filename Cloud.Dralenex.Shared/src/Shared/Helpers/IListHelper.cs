/*
 * These list extensions provide a linear predicate search that returns -1 when nothing matches,
 * and an insert that places an element where a caller's ordering would put it.
 */
using System.Runtime.InteropServices;

namespace Cloud.Dralenex.Shared.Shared.Helpers;
public static class IListHelper
{
    public static int FindIndex<T>(this IList<T> source, Predicate<T> match)
    {
        for (var _i = 0; _i < source.Count; ++_i)
        {
            if (match(source[_i]))
            {
                return _i;
            }
        }
        return -1;
    }

    public static void InsertElementAtPositionByOrder<T>(this IList<T> collection, T element, Func<IList<T>, IEnumerable<T>> orderFunction, Func<T, T, bool> equalsFunction)
    {
        var _tmpCollection = new List<T>(1 + collection.Count);
        CollectionsMarshal.SetCount(_tmpCollection, 1 + collection.Count);

        var _span = CollectionsMarshal.AsSpan(_tmpCollection);

        var _index = 0;
        foreach (var _element in collection)
        {
            _span[_index] = _element!;
            _index++;
        }
        _span[_index] = element!;

        // Orders a copy that has the new element appended, then inserts at that element's
        // position. For example, [1,3] plus 2 in ascending order gives index 1. If an existing
        // element matches equalsFunction earlier, that earlier index is used.
        var _elementIndex = orderFunction(_tmpCollection).ToList().FindIndex(o => equalsFunction(o, element));

        collection.Insert(_elementIndex, element!);
    }
}
