// Stand-in for ACadSharp (not served here): only what DateChanger uses.
using System.Collections.Generic;
using ACadSharp.Entities;

namespace ACadSharp.Tables
{
    public class BlockRecord
    {
        public string Name { get; set; }
        public List<Entity> Entities { get; } = new List<Entity>();
    }

    public class Layer
    {
        public string Name { get; set; }
    }
}
