// Stand-in for ACadSharp (not served here): DwgReader reads the plain text drawing format of
// stubs/ (README) in place of DWG, and throws on a file it can't read.
using System;
using System.Collections.Generic;
using ACadSharp.Entities;
using ACadSharp.Tables;
using StubDrawing;

namespace ACadSharp.IO
{
    public class DwgReader : IDisposable
    {
        readonly string _path;

        public DwgReader(string path)
        {
            _path = path;
        }

        public CadDocument Read()
        {
            var doc = new CadDocument();
            BlockRecord block = null;
            Insert insert = null;
            var insertBlocks = new List<(Insert, string)>();
            foreach (string[] f in PlainDrawing.Read(_path, out _))
            {
                Entity ent;
                switch (f[0])
                {
                    case "BLOCK":
                        block = new BlockRecord { Name = f[1] };
                        doc.BlockRecords.Add(block);
                        if (f[1] == "*Model_Space") doc.ModelSpace = block;
                        else if (f[1] == "*Paper_Space") doc.PaperSpace = block;
                        continue;
                    case "TEXT": ent = new TextEntity { Value = f[3] }; break;
                    case "MTEXT": ent = new MText { Value = f[3] }; break;
                    case "ATTDEF": ent = new AttributeDefinition { Value = f[3] }; break;
                    case "DIMENSION": ent = new Dimension { Text = f[3] }; break;
                    case "MLEADER": ent = new MultiLeader { ContextData = new MultiLeaderContextData { TextLabel = f[3] } }; break;
                    case "INSERT":
                        ent = insert = new Insert();
                        insertBlocks.Add((insert, f[3]));
                        break;
                    case "ATTRIB":
                        var attr = new AttributeEntity { Value = f[3] };
                        SetHandleAndLayer(attr, f);
                        insert.Attributes.Add(attr);
                        continue;
                    default:
                        // TABLE: no caller reads tables through this library.
                        continue;
                }
                SetHandleAndLayer(ent, f);
                block.Entities.Add(ent);
            }
            foreach (var (ins, name) in insertBlocks)
                ins.Block = doc.BlockRecords.Find(b => b.Name == name);
            return doc;
        }

        static void SetHandleAndLayer(Entity ent, string[] f)
        {
            ent.Handle = Convert.ToUInt64(f[1], 16);
            // Each record gets a Layer object of its own, so entities on the same layer never
            // share one; in ACadSharp an entity's Layer is the document's layer table entry.
            ent.Layer = new Layer { Name = f[2] };
        }

        public void Dispose() { }
    }
}
