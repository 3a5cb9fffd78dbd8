// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is the host and is not on these machines.
// Changing a document: transactions, deleting, saving. A saved document is held in memory under its path
// (no file is written), for Application.OpenDocumentFile to open again.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private static readonly Dictionary<string, Document> Files = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        private Transaction _transaction;

        /// <summary>A new document's internal location.</summary>
        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation { Name = "Internal" };

        public Settings Settings => new Settings(this);

        /// <summary>True while a transaction is open.</summary>
        public bool IsModifiable => _transaction != null;

        internal void CheckModifiable()
        {
            if (!IsModifiable) { throw new Exceptions.ModificationOutsideTransactionException(); }
        }

        internal void BeginTransaction(Transaction transaction)
        {
            if (_transaction != null) { throw new Exceptions.InvalidOperationException("A transaction is already open in this document."); }
            _transaction = transaction;
        }

        internal void EndTransaction(Transaction transaction)
        {
            if (_transaction == transaction) { _transaction = null; }
        }

        /// <summary>Deletes the elements (in a transaction); returns the ids deleted.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            CheckModifiable();
            return elementIds.Where(id => _elements.Remove(id)).ToList();
        }

        public void Save()
        {
            if (IsModifiable) { throw new Exceptions.InvalidOperationException("The document can't be saved while a transaction is open."); }
            if (string.IsNullOrEmpty(PathName)) { throw new Exceptions.InvalidOperationException("The document has never been saved."); }
            StoreFile(PathName, this);
        }

        /// <summary>Saves under a new path, which becomes the document's; Revit won't overwrite a file.</summary>
        public void SaveAs(string filepath)
        {
            if (IsModifiable) { throw new Exceptions.InvalidOperationException("The document can't be saved while a transaction is open."); }
            if (FileAt(filepath) != null || File.Exists(filepath)) { throw new Exceptions.FileArgumentAlreadyExistsException("The file already exists: " + filepath); }
            PathName = filepath;
            Title = Path.GetFileNameWithoutExtension(filepath.Replace('\\', '/'));
            StoreFile(filepath, this);
        }

        /// <summary>Closes the document; what was saved stays to be opened again.</summary>
        public bool Close() => true;

        internal static Document FileAt(string path) => Files.TryGetValue(Key(path), out var document) ? document : null;

        internal static void StoreFile(string path, Document document) { Files[Key(path)] = document; }

        private static string Key(string path) => path.Replace('\\', '/');
    }

    public class Settings
    {
        private readonly Document _document;
        internal Settings(Document document) { _document = document; }

        /// <summary>The categories of the document's elements.</summary>
        public Categories Categories => new Categories(_document.Elements.Where(e => e.Category != null).Select(e => e.Category)
            .GroupBy(c => c.Id).Select(g => g.First()).ToList());
    }

    public class Categories : IEnumerable
    {
        private readonly List<Category> _categories;
        internal Categories(List<Category> categories) { _categories = categories; }
        public IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }

    /// <summary>Groups changes to a document; the stand-in can't undo, so a transaction left open changes nothing back.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, null) { }

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new Exceptions.ArgumentNullException(nameof(document));
            _name = name;
        }

        public TransactionStatus Start()
        {
            if (string.IsNullOrEmpty(_name)) { throw new Exceptions.InvalidOperationException("The transaction has no name."); }
            if (_status == TransactionStatus.Started) { throw new Exceptions.InvalidOperationException("The transaction has already started."); }
            _document.BeginTransaction(this);
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string transactionName)
        {
            _name = transactionName;
            return Start();
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) { throw new Exceptions.InvalidOperationException("The transaction has not started."); }
            _document.EndTransaction(this);
            return _status = TransactionStatus.Committed;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) { _document.EndTransaction(this); _status = TransactionStatus.RolledBack; }
        }
    }
}
