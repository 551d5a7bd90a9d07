namespace TormeTor
{
    /// <summary>
    /// One row of the junk tab: where its files lie and what the last scan found there.
    /// </summary>
    public class Cat
    {
        public string Id, Name, Desc, Badge;
        /// <summary>0 green, 1 amber, 2 red.</summary>
        public int Level;
        public bool NeedAdmin, Selected, Recursive, Scanned;
        /// <summary>The command line that cleans this category instead of deleting its files; null for an ordinary one.</summary>
        public string Special;
        public string[] Paths;
        public long Size;
        public int Denied;
    }
}
