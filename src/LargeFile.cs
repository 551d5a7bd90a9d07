/*
 * One file found by FindLargeFiles: its full path and byte size.
 */
namespace TormeTor
{
    public class LargeFile
    {
        public string Path;
        public long Size;
    }
}
