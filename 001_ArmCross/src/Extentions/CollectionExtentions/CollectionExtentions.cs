using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.Extentions.CollectionExtentions
{
    public static class CollectionExtentions
    {
        /// <summary>
        /// Удаляет из коллекции все элементы, удовлетворяющие условию; возвращает их число
        /// </summary>
        public static int RemoveAll<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            var items = collection.Where(predicate).ToList();
            foreach (var item in items)
                collection.Remove(item);
            return items.Count;
        }

        /// <summary>
        /// Заменяет содержимое коллекции элементами items
        /// </summary>
        public static void FillCollection<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            collection.Clear();
            foreach (var item in items)
                collection.Add(item);
        }

        /// <summary>
        /// Обновляет элемент с тем же id или добавляет новый
        /// </summary>
        public static void AddUpdateInCollection<T>(this ObservableCollection<T> collection, T item) where T : IWithId, IUpdateable
        {
            var existing = collection.FirstOrDefault(i => i.GetId() == item.GetId());
            if (existing != null)
                existing.Update(item);
            else
                collection.Add(item);
        }
    }
}
