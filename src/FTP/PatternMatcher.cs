using System.IO.Enumeration;

namespace DRAVEVIO.Robotics.Paint.IO.FileServices.FTP
{
    /// <summary>
    /// Matches file names against DOS wildcard patterns such as "*.mod", ignoring case.
    /// </summary>
    internal static class PatternMatcher
    {
        internal static bool StrictMatchPattern(string expression, string name)
        {
            return FileSystemName.MatchesWin32Expression(expression, name, true);
        }
    }
}
