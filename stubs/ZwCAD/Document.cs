// Stand-in for the CAD program's automation (README): an open drawing, its blocks and entities,
// read from and saved to the plain text drawing format of stubs/.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StubDrawing;

namespace ZwCAD
{
    public class Document
    {
        readonly Documents _owner;
        readonly string _version;
        readonly List<Block> _blocks = new List<Block>();

        internal Document(Documents owner, string path)
        {
            _owner = owner;
            FullName = path;
            Block block = null;
            Entity insert = null;
            foreach (string[] f in PlainDrawing.Read(path, out _version))
            {
                if (f[0] == "BLOCK")
                    _blocks.Add(block = new Block(f[1]));
                else if (f[0] == "ATTRIB")
                    insert.Attributes.Add(new Entity(f));
                else
                {
                    var ent = new Entity(f);
                    if (f[0] == "INSERT") insert = ent;
                    block.Entities.Add(ent);
                }
            }
        }

        public string FullName { get; }
        public List<Block> Blocks => _blocks;

        public void Save()
        {
            var records = new List<string[]>();
            foreach (Block b in _blocks)
            {
                records.Add(new[] { "BLOCK", b.Name });
                foreach (Entity e in b.Entities)
                {
                    records.Add(e.ToRecord());
                    records.AddRange(e.Attributes.Select(a => a.ToRecord()));
                }
            }
            PlainDrawing.Write(FullName, _version, records);
        }

        // Unsaved edits are dropped, with or without saveChanges false.
        public void Close() => _owner.Remove(this);
        /// <summary>
        /// The saveChanges argument is ignored here, while the CAD program's Close saves the
        /// drawing first when it is true.
        /// </summary>
        public void Close(bool saveChanges) => _owner.Remove(this);

        /// <summary>
        /// Regen does nothing in this stub; the CAD program regenerates the drawing display.
        /// </summary>
        public void Regen(int which) { }
    }

    public class Block : IEnumerable
    {
        internal readonly List<Entity> Entities = new List<Entity>();

        internal Block(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IEnumerator GetEnumerator() => Entities.GetEnumerator();
    }

    /// <summary>One record of the drawing. Text kinds keep their text in TextString (a dimension
    /// in TextOverride), an insert keeps its block name and attributes, a table its cells.</summary>
    public class Entity
    {
        readonly string _kind;
        readonly string[] _cells;
        internal readonly List<Entity> Attributes = new List<Entity>();

        internal Entity(string[] f)
        {
            _kind = f[0];
            Handle = f[1];
            Layer = f[2];
            if (_kind == "TABLE")
            {
                Rows = int.Parse(f[3]);
                Columns = int.Parse(f[4]);
                _cells = f.Skip(5).ToArray();
            }
            else
                TextString = f[3];
        }

        public string ObjectName
        {
            get
            {
                switch (_kind)
                {
                    case "TEXT": return "AcDbText";
                    case "MTEXT": return "AcDbMText";
                    case "ATTDEF": return "AcDbAttributeDefinition";
                    case "ATTRIB": return "AcDbAttribute";
                    case "MLEADER": return "AcDbMLeader";
                    // Every DIMENSION record reports the rotated kind, while the CAD program gives
                    // each dimension's own class, such as AcDbAlignedDimension.
                    case "DIMENSION": return "AcDbRotatedDimension";
                    case "INSERT": return "AcDbBlockReference";
                    default: return "AcDbTable";
                }
            }
        }

        public string Handle { get; }
        public string Layer { get; set; }
        public string TextString { get; set; }

        public string TextOverride
        {
            get => TextString;
            set => TextString = value;
        }

        public bool HasAttributes => Attributes.Count > 0;
        public object[] GetAttributes() => Attributes.ToArray();

        public int Rows { get; }
        public int Columns { get; }
        public string GetText(int row, int col) => _cells[row * Columns + col];
        public void SetText(int row, int col, string text) => _cells[row * Columns + col] = text;

        internal string[] ToRecord()
        {
            if (_kind == "TABLE")
                return new[] { _kind, Handle, Layer, Rows.ToString(), Columns.ToString() }.Concat(_cells).ToArray();
            return new[] { _kind, Handle, Layer, TextString };
        }
    }
}
