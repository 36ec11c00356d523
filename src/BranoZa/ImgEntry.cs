/*
 * Holds one archive entry: its name, bytes and two sector counts.
 */
namespace BranoZa
{
    internal sealed class ImgEntry
    {
        public string Name;
        public byte[] Data;
        public ushort StreamingSectors;
        public ushort ArchiveSectors;
    }
}
