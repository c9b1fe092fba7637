// Stand-in for AutoCAD: a drawing's database. A real .dwg can't be read or written here, so the
// stand-in's drawings, .dwg and .dwt alike, are a small XML file of its own:
// <Drawing><Filter Name="..." Expression="..." IdFilter="true"><Filter .../></Filter><Ucs Name="..." /></Drawing>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using Autodesk.AutoCAD.LayerManager;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion
    {
        AC1027
    }

    public sealed class Database : IDisposable
    {
        private LayerFilterTree _layerFilters = new LayerFilterTree(new LayerFilter());
        private UcsTable _ucsTable = new UcsTable();

        /// <summary>
        /// Both flags are ignored here, whereas in AutoCAD a true first flag builds a default
        /// drawing.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
        }

        /// <summary>
        /// As in AutoCAD, the getter hands out a copy, and a change is kept only when the tree is
        /// assigned back.
        /// </summary>
        public LayerFilterTree LayerFilters
        {
            get { return _layerFilters.Clone(); }
            set { _layerFilters = value.Clone(); }
        }

        public ObjectId UcsTableId
        {
            get { return new ObjectId(_ucsTable); }
        }

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        /// <summary>Throws when the file is missing or is not valid XML.</summary>
        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            XElement drawing = XDocument.Load(fileName).Root;
            _layerFilters = new LayerFilterTree(new LayerFilter());
            ReadFilters(drawing, _layerFilters.Root);
            _ucsTable = new UcsTable();
            foreach (XElement ucs in drawing.Elements("Ucs"))
            {
                _ucsTable.Records.Add(new UcsTableRecord((string)ucs.Attribute("Name")));
            }
        }

        /// <summary>
        /// The version is ignored, and the drawing is always written in this stub's XML form.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            XElement drawing = WriteFilters(new XElement("Drawing"), _layerFilters.Root);
            foreach (UcsTableRecord ucs in _ucsTable.Records)
            {
                drawing.Add(new XElement("Ucs", new XAttribute("Name", ucs.Name)));
            }
            new XDocument(drawing).Save(fileName);
        }

        private static void ReadFilters(XElement element, LayerFilter parent)
        {
            foreach (XElement child in element.Elements("Filter"))
            {
                LayerFilter filter = new LayerFilter();
                filter.Name = (string)child.Attribute("Name");
                filter.FilterExpression = (string)child.Attribute("Expression");
                filter.IsIdFilter = (bool?)child.Attribute("IdFilter") ?? false;
                parent.NestedFilters.Add(filter);
                ReadFilters(child, filter);
            }
        }

        private static XElement WriteFilters(XElement element, LayerFilter parent)
        {
            foreach (LayerFilter filter in parent.NestedFilters)
            {
                XElement child = new XElement("Filter", new XAttribute("Name", filter.Name));
                if (filter.FilterExpression != null)
                {
                    child.Add(new XAttribute("Expression", filter.FilterExpression));
                }
                if (filter.IsIdFilter)
                {
                    child.Add(new XAttribute("IdFilter", true));
                }
                element.Add(WriteFilters(child, filter));
            }
            return element;
        }

        public void Dispose()
        {
        }
    }

    public static class HostApplicationServices
    {
        /// <summary>Follows the active document.</summary>
        public static Database WorkingDatabase
        {
            get { return Application.DocumentManager.MdiActiveDocument?.Database; }
        }
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject value)
        {
            Value = value;
        }

        internal DBObject Value { get; }
    }

    public enum OpenMode
    {
        ForRead
    }

    public abstract class DBObject
    {
    }

    public sealed class UcsTable : DBObject, IEnumerable
    {
        internal List<UcsTableRecord> Records { get; } = new List<UcsTableRecord>();

        /// <summary>Enumerates the ObjectIds of the records, in the table's order.</summary>
        public IEnumerator GetEnumerator()
        {
            return Records.Select(record => new ObjectId(record)).GetEnumerator();
        }
    }

    public sealed class UcsTableRecord : DBObject
    {
        internal UcsTableRecord(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// The mode is ignored here, whereas AutoCAD rejects changes to an object opened ForRead.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Value;
        }

        public void Commit()
        {
        }

        /// <summary>
        /// Empty here, so nothing is rolled back, whereas AutoCAD aborts a transaction disposed
        /// without Commit and undoes its changes.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
