using System.Collections.Generic;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.Local
{
    /// <summary>
    /// Support class for ICollection lists
    /// </summary>
    public static class CollectionHelpers
    {
        /// <summary>
        /// Add source content to destinatio content
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="destination"></param>
        /// <param name="source"></param>
        public static void AddRange<T>(this ICollection<T> destination, IEnumerable<T> source)
        {
            // Adds items one by one, so a duplicate is handled however the destination's Add
            // handles it.
            foreach (T item in source)
            {
                destination.Add(item);
            }
        }
    }
}
