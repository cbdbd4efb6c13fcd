/*
 * Moves an item within an observable collection by removing it and inserting it again at the
 * target position.
 */
using System.Collections.ObjectModel;

namespace RemoteSysManager.Windows
{
    public static class ObservableCollectionExtensions
    {
        public static void Move<T>(this ObservableCollection<T> collection, int oldIndex, int newIndex)
        {
            // If either index is out of range, the collection is left unchanged.
            if (oldIndex >= 0 && oldIndex < collection.Count && newIndex >= 0 && newIndex < collection.Count)
            {
                var item = collection[oldIndex];
                collection.RemoveAt(oldIndex);
                collection.Insert(newIndex, item);
            }
        }
    }
}
