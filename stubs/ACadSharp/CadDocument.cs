// Stand-in for ACadSharp (not served here): only what DateChanger uses. It reads the plain text
// drawing format of stubs/ (README), not the DWG binary format.
using System.Collections.Generic;
using ACadSharp.Tables;

namespace ACadSharp
{
    public class CadDocument
    {
        public List<BlockRecord> BlockRecords { get; } = new List<BlockRecord>();
        public BlockRecord ModelSpace { get; internal set; }
        public BlockRecord PaperSpace { get; internal set; }
    }
}
