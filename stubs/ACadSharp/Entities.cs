// Stand-in for ACadSharp (not served here): only the entity kinds and members DateChanger uses.
using System.Collections.Generic;
using ACadSharp.Tables;

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        public ulong Handle { get; set; }
        public Layer Layer { get; set; }
    }

    public class TextEntity : Entity
    {
        public string Value { get; set; }
    }

    public class AttributeEntity : TextEntity { }

    public class AttributeDefinition : TextEntity { }

    public class MText : Entity
    {
        public string Value { get; set; }
    }

    public class Dimension : Entity
    {
        public string Text { get; set; }
    }

    public class MultiLeader : Entity
    {
        public MultiLeaderContextData ContextData { get; set; }
    }

    public class MultiLeaderContextData
    {
        public string TextLabel { get; set; }
    }

    public class Insert : Entity
    {
        public BlockRecord Block { get; set; }
        public List<AttributeEntity> Attributes { get; } = new List<AttributeEntity>();
        public bool HasAttributes => Attributes.Count > 0;
    }
}
