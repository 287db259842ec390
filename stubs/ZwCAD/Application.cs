// Stand-in for the CAD program's automation object (ProgID "ZwCAD.Application"); the CAD system
// itself is not rebuilt. It opens, edits in memory and saves the plain text drawings of stubs/
// (README), with only the members DateChanger calls late-bound.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ZwCAD
{
    [ComVisible(true)]
    [ProgId("ZwCAD.Application")]
    public class Application
    {
        // One CAD program runs on the machine: every application object shares its open drawings.
        static readonly Documents OpenDocuments = new Documents();

        public Documents Documents => OpenDocuments;
        public string Name => "ZWCAD";
        public bool Visible { get; set; } = true;

        public void SetVariable(string name, object value) { }

        public void Quit()
        {
            foreach (Document doc in OpenDocuments)
                doc.Close(false);
        }
    }

    public class Documents : IEnumerable
    {
        readonly List<Document> _docs = new List<Document>();

        public int Count => _docs.Count;

        public Document Open(string path)
        {
            var doc = new Document(this, Path.GetFullPath(path));
            _docs.Add(doc);
            return doc;
        }

        internal void Remove(Document doc)
        {
            _docs.Remove(doc);
        }

        // A copy, so a document can be closed while the collection is walked.
        public IEnumerator GetEnumerator() => _docs.ToArray().GetEnumerator();
    }
}
