using Autodesk.AutoCAD.DatabaseServices;

namespace LayerFilterImportExport
{
    public static class Extensions
    {
        public static UcsTableRecord[] GetUCSs(this Database db)
        {
			// Always returns null; callers must not index the result.
			return null;
        }
    }
}
