// Stand-in for the maker's comparison library (DRAVEVIO.Robotics.Paint.Compare), which no
// registry serves: the one member IO.FileServices calls.
namespace DRAVEVIO.Robotics.Paint.Compare
{
    /// <summary>
    /// Compares strings for sorting.
    /// </summary>
    public static class Comparer
    {
        /// <summary>
        /// Plain ordinal comparison: below zero when a sorts before b.
        /// </summary>
        public static int Compare(string a, string b)
        {
            return string.CompareOrdinal(a, b);
        }
    }
}
