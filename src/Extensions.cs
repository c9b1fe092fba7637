/*
 * Extension that opens the database's UCS table read-only inside a transaction and returns every
 * UCS record it holds as an array, in table order.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace LayerFilterImportExport
{
    public static class Extensions
    {
        public static UcsTableRecord[] GetUCSs(this Database db)
        {
            List<UcsTableRecord> ucss = new List<UcsTableRecord>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                UcsTable ut = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
                foreach (ObjectId id in ut)
                {
                    ucss.Add((UcsTableRecord)tr.GetObject(id, OpenMode.ForRead));
                }
                tr.Commit();
            }
            return ucss.ToArray();
        }
    }
}
