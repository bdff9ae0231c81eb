/*
 * Extension methods that pass each change to an ObservableCollection to the given dispatcher
 * through BeginInvoke, so code on other threads can change collections bound to the UI. Each
 * method returns before the change is applied, and index arguments are checked against the
 * collection as it is when the queued action runs, not when the call was made.
 */
using System;
using System.Collections.ObjectModel;

using SolraVio.Downloader.UI.Contexts;

namespace SolraVio.Downloader.UI.Tools
{
    public static class ObservableCollectionExtensions
    {
        public static void SyncAdd<T>(this ObservableCollection<T> collection, IDispatcher dispatcher, T item)
        {
            dispatcher.BeginInvoke(() => collection.Add(item));
        }

        public static void SyncClear<T>(this ObservableCollection<T> collection, IDispatcher dispatcher)
        {
            dispatcher.BeginInvoke((Action)collection.Clear);
        }

        public static void SyncInsert<T>(this ObservableCollection<T> collection, IDispatcher dispatcher, int index, T item)
        {
            dispatcher.BeginInvoke(() =>
            {
                // An index past the end is clamped to Count when the action runs, so inserting at
                // 5 into a three-item collection adds the item at 3.
                if (index > collection.Count)
                {
                    index = collection.Count;
                }

                collection.Insert(index, item);
            });
        }

        public static void SyncMove<T>(this ObservableCollection<T> collection, IDispatcher dispatcher, int oldIndex, int newIndex)
        {
            dispatcher.BeginInvoke(() => collection.Move(oldIndex, newIndex));
        }

        public static void SyncRemove<T>(this ObservableCollection<T> collection, IDispatcher dispatcher, T item)
        {
            dispatcher.BeginInvoke(() => collection.Remove(item));
        }

        public static void SyncRemoveAt<T>(this ObservableCollection<T> collection, IDispatcher dispatcher, int index)
        {
            dispatcher.BeginInvoke(() => collection.RemoveAt(index));
        }

        public static void SyncReplaceItem<T>(this ObservableCollection<T> collection, IDispatcher dispatcher, int index, T item)
        {
            // Assigning through the indexer raises a Replace change for the item at that index.
            dispatcher.BeginInvoke(() => collection[index] = item);
        }
    }
}
