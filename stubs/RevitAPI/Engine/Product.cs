// Stand-in for Revit's API (RevitNET.dll and Autodesk.Revit.ApplicationServices): Revit is the host and is not on
// these machines. An embedded, UI-less Revit: the product starts an application that opens the documents the
// stand-in holds for their paths (saved with Document.SaveAs or Save).
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit
{
    /// <summary>The Revit installed on the machine, run without its UI.</summary>
    public class Product : IDisposable
    {
        /// <summary>The text Revit takes as the client's word that it may use the UI-less product.</summary>
        internal const string Authorization = "I am authorized by Autodesk to use this UI-less functionality.";

        private LanguageType _language = LanguageType.English_USA;

        private Product() { }

        /// <summary>The stand-in's "installed" Revit 2020.</summary>
        public static Product GetInstalledProduct() => new Product();

        /// <summary>The application, once Init has run.</summary>
        public Application Application { get; private set; }

        /// <summary>The language the application runs in; set before Init.</summary>
        public void SetPreferredLanguage(LanguageType language)
        {
            if (Application != null) { throw new Exceptions.InvalidOperationException("The product is already initialized."); }
            _language = language;
        }

        public void Init(ClientApplicationId id, string clientData)
        {
            if (id == null) { throw new Exceptions.ArgumentNullException(nameof(id)); }
            if (clientData != Authorization) { throw new Exceptions.ArgumentException("The client data does not authorize the UI-less use of Revit."); }
            if (Application != null) { throw new Exceptions.InvalidOperationException("The product is already initialized."); }
            Application = new Application();
            Autodesk.Revit.DB.LabelUtils.Language = _language;
        }

        public void Dispose()
        {
            Application?.Dispose();
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { Unknown = -1, English_USA = 0, Chinese_Simplified = 6 }

    /// <summary>Identifies the client that starts the UI-less product.</summary>
    public class ClientApplicationId : IDisposable
    {
        public ClientApplicationId(Guid guid, string clientName, string vendorId) { }
        public void Dispose() { }
    }

    public partial class Application : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Opens the document the stand-in holds for the path (saved under it); throws as Revit
        /// does for a file it can't open: no such file, or one the stand-in holds no document for.
        /// </summary>
        public Autodesk.Revit.DB.Document OpenDocumentFile(string modelPathName)
        {
            if (_disposed) { throw new Exceptions.InvalidObjectException("The application has been disposed."); }
            var document = Autodesk.Revit.DB.Document.FileAt(modelPathName);
            if (document != null) { return document; }
            if (!File.Exists(modelPathName)) { throw new Exceptions.FileNotFoundException("The file does not exist: " + modelPathName); }
            throw new Exceptions.CorruptModelException("The file can't be opened: " + modelPathName);
        }

        public void Dispose() { _disposed = true; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string name) : base("The argument " + name + " is null.") { }
    }

    public class FileArgumentAlreadyExistsException : ArgumentException
    {
        public FileArgumentAlreadyExistsException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class InvalidObjectException : InvalidOperationException
    {
        public InvalidObjectException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : ApplicationException
    {
        public ModificationOutsideTransactionException() : base("The document can't be modified outside a transaction.") { }
    }

    public class FileAccessException : ApplicationException
    {
        public FileAccessException(string message) : base(message) { }
    }

    public class FileNotFoundException : FileAccessException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    public class CorruptModelException : ApplicationException
    {
        public CorruptModelException(string message) : base(message) { }
    }
}
