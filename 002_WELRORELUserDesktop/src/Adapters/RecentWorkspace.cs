/*
 * Builds menu entries for recent workspaces, each with a numbered access key and a path shortened
 * to fit the header.
 */
namespace WELROREL.User.Desktop.Adapters
{
    /// <summary>
    /// Wrapper class to menu item for recent worksapces
    /// </summary>
    public class RecentWorkspace(string path, int index)
    {
        private const int MaximumPathDisplayLength = 80;



        /// <summary>
        /// Indexes 1 to 9 become "_1" to "_9", making that digit the access key; 10 becomes "1_0",
        /// so its 0 is the key.
        /// </summary>
        public string MenuHeader => $"{(index == 10 ? "1_0" : $"_{index}")} {GetDisplayPath(path)}";

        public string WorkspacePath => path;

        /// <summary>
        /// Shortens a path string retaining the start and child directory
        /// </summary>
        private static string GetDisplayPath(string path)
        {
            if (path.Length < MaximumPathDisplayLength)
            {
                return path;
            }

            int firstSep = path.IndexOf(Path.DirectorySeparatorChar) + 1;
            int lastSep = path.IndexOf(Path.DirectorySeparatorChar, firstSep);

            // Tries cut points from the second separator onward and returns the first one whose
            // result is under 80 characters, so the longest tail that fits is kept, as in
            // "C:\...\proj\ws.json".
            while (path.IndexOf(Path.DirectorySeparatorChar, lastSep + 1) != -1)
            {
                if (firstSep + 3 + path.Length - lastSep < MaximumPathDisplayLength)
                {
                    return path[..firstSep] + "..." + path[lastSep..];
                }
                lastSep = path.IndexOf(Path.DirectorySeparatorChar, lastSep + 1);
            }

            // If no cut fits, only the last segment is kept, and the result can still exceed 80
            // characters.
            return path[..firstSep] + "..." + path[path.LastIndexOf(Path.DirectorySeparatorChar)..];
        }
    }
}
