// Stand-in for AutoCAD: the application, its open documents and their locks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        /// <summary>
        /// Sets no owner window, unlike AutoCAD, which parents the dialog to its main window.
        /// </summary>
        public static DialogResult ShowModalDialog(Form formToShow)
        {
            return formToShow.ShowDialog();
        }
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document MdiActiveDocument { get; set; }

        /// <summary>Reads the drawing into a new document, which becomes the active one.</summary>
        public Document Open(string fileName)
        {
            Database db = new Database(false, true);
            db.ReadDwgFile(fileName, FileShare.Read, false, "");
            Document doc = new Document(Path.GetFullPath(fileName), db);
            _documents.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }

        public IEnumerator GetEnumerator()
        {
            return _documents.GetEnumerator();
        }
    }

    public sealed class Document
    {
        internal Document(string name, Database database)
        {
            Name = name;
            Database = database;
        }

        public string Name { get; }

        public Database Database { get; }

        /// <summary>
        /// Locks nothing in this stub, unlike AutoCAD, where the document stays locked until the
        /// returned lock is disposed.
        /// </summary>
        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>The stand-in's command line is standard output.</summary>
        public static void ShowAlertDialog(string message)
        {
            Console.WriteLine(message);
        }
    }
}
