/*
 * Plain counters: object and script totals, plus mesh and overall byte sizes.
 */
namespace OutwardConstructionKit.Extractor
{
    public class BuildReport
    {
        public int Objects;
        public int Scripts;
        public long MeshBytes;
        public long Bytes;
    }
}
