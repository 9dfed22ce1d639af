// Stand-in for the CAD host's API (not rebuilt): the application with its journal, version and
// document events, and the add-in contract. The host side (the example, the tests) raises the
// document events through OpenDocument, SaveDocumentAs and CloseDocument.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly List<string> _journal = new List<string>();

        public Application(string versionNumber, string versionBuild)
        {
            VersionNumber = versionNumber;
            VersionBuild = versionBuild;
        }

        public string VersionNumber { get; }
        public string VersionName => "CAD Host " + VersionNumber;
        public string VersionBuild { get; }

        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>
        /// The timeStamp argument is ignored in this stub, which keeps only the comment text in
        /// memory; the host's own journal adds a time stamp to the comment when that argument is
        /// true.
        /// </summary>
        public void WriteJournalComment(string comment, bool timeStamp)
        {
            lock (_journal)
            {
                _journal.Add(comment);
            }
        }

        /// <summary>The journal's comments in the order written.</summary>
        public IList<string> GetJournalComments()
        {
            lock (_journal)
            {
                return _journal.ToArray();
            }
        }

        public void OpenDocument(Document document)
        {
            DocumentOpening?.Invoke(this, new DocumentOpeningEventArgs(document.PathName));
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
        }

        public void SaveDocumentAs(Document document, string pathName)
        {
            document.PathName = pathName;
            DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs(document));
        }

        public void CloseDocument(Document document)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
        }
    }

    /// <summary>The application as an add-in sees it at start-up; its events are the application's.</summary>
    public class ControlledApplication
    {
        private readonly Application _application;

        public ControlledApplication(Application application)
        {
            _application = application;
        }

        public string VersionNumber => _application.VersionNumber;
        public string VersionName => _application.VersionName;
        public string VersionBuild => _application.VersionBuild;

        public event EventHandler<DocumentOpeningEventArgs> DocumentOpening { add { _application.DocumentOpening += value; } remove { _application.DocumentOpening -= value; } }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add { _application.DocumentOpened += value; } remove { _application.DocumentOpened -= value; } }
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs { add { _application.DocumentSavedAs += value; } remove { _application.DocumentSavedAs -= value; } }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing { add { _application.DocumentClosing += value; } remove { _application.DocumentClosing -= value; } }

        public void WriteJournalComment(string comment, bool timeStamp)
        {
            _application.WriteJournalComment(comment, timeStamp);
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    /// <summary>
    /// The host's opening arguments can cancel the opening, but these carry only the path, so no
    /// handler can stop it here: OpenDocument always raises DocumentOpened right after
    /// DocumentOpening.
    /// </summary>
    public class DocumentOpeningEventArgs : EventArgs
    {
        public DocumentOpeningEventArgs(string pathName) { PathName = pathName; }
        public string PathName { get; }
    }

    public class DocumentClosingEventArgs : EventArgs
    {
        public DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class RevitAPIPostDocEventArgs : EventArgs
    {
        public RevitAPIPostDocEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentOpenedEventArgs(Document document) : base(document) { }
    }

    public class DocumentSavedAsEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentSavedAsEventArgs(Document document) : base(document) { }
    }
}

namespace Autodesk.Revit.DB
{
    public enum ExternalDBApplicationResult { Succeeded, Failed, Cancelled }

    public interface IExternalDBApplication
    {
        ExternalDBApplicationResult OnStartup(Autodesk.Revit.ApplicationServices.ControlledApplication application);
        ExternalDBApplicationResult OnShutdown(Autodesk.Revit.ApplicationServices.ControlledApplication application);
    }
}
