// Stand-in for Grasshopper (the CAD host's API): the list of open documents.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    /// <summary>The documents open in Grasshopper, in the order they were added.</summary>
    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        public delegate void DocumentAddedEventHandler(GH_DocumentServer sender, GH_Document doc);

        public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);

        private readonly List<GH_Document> _documents = new List<GH_Document>();

        internal GH_DocumentServer()
        {
        }

        public event DocumentAddedEventHandler DocumentAdded;

        public event DocumentRemovedEventHandler DocumentRemoved;

        internal int DocumentCount
        {
            get { lock (_documents) return _documents.Count; }
        }

        /// <summary>Adds the document (once) and raises <see cref="DocumentAdded"/>.</summary>
        public void AddDocument(GH_Document document)
        {
            if (document == null) return;
            lock (_documents)
            {
                if (_documents.Contains(document)) return;
                _documents.Add(document);
            }
            DocumentAdded?.Invoke(this, document);
        }

        /// <summary>
        /// Removes the document and raises <see cref="DocumentRemoved"/>. A canvas showing it is left
        /// without a document.
        /// </summary>
        public void RemoveDocument(GH_Document document)
        {
            if (document == null) return;
            lock (_documents)
            {
                if (!_documents.Remove(document)) return;
            }
            var canvas = Instances.ActiveCanvas;
            if (canvas != null && canvas.Document == document) canvas.Document = null;
            DocumentRemoved?.Invoke(this, document);
        }

        public IEnumerator<GH_Document> GetEnumerator()
        {
            List<GH_Document> snapshot;
            lock (_documents) snapshot = _documents.ToList();
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
