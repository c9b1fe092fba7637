/*
 * Checks that GetUCSs reads a database's UCS records back by name, in the order the drawing lists
 * them.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace LayerFilterImportExport.Tests
{
	public class ExtensionsTests
	{
		[Fact]
		public void GetUCSsGivesTheDrawingsUcssInOrder()
		{
			string path = User.Drawing(User.NewFolder(), "plan.dwg", "<Ucs Name='Nord' /><Ucs Name='Est' />");
			using (Database db = new Database(false, true))
			{
				db.ReadDwgFile(path, FileShare.Read, false, "");

				Assert.Equal(new[] { "Nord", "Est" }, db.GetUCSs().Select(ucs => ucs.Name));
			}
		}
	}
}
