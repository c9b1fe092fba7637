/*
 * Runs the export command on the active drawing's filters and checks what its dialog offers, what
 * each kind of target ends up holding, and how bad input is reported.
 */
using System.IO;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace LayerFilterImportExport.Tests
{
	public class ExportFilterTests
	{
		/// <summary>
		/// Besides Murs with its nested Porteurs, and Toits, this holds the ID filter Choix and
		/// three more names; the tests expect the dialog to offer only Murs, Porteurs and Toits.
		/// </summary>
		private const string ActiveFilters =
			"<Filter Name='Murs' Expression='M'><Filter Name='Porteurs' Expression='P' /></Filter>" +
			"<Filter Name='Choix' IdFilter='true' />" +
			"<Filter Name='Tous les calques utilisés' Expression='U' />" +
			"<Filter Name='Nouveaux calques non rapprochés' Expression='N' />" +
			"<Filter Name='Remplacements de fenêtre' Expression='F' />" +
			"<Filter Name='Toits' Expression='T' />";

		private readonly string _folder = User.NewFolder();

		[Fact]
		public void ExportsCheckedFiltersIntoAClosedTemplateAndSavesIt()
		{
			// Porteurs already exists in the template under Structure, so the exported Murs is
			// expected to arrive without it, while the template's Porteurs keeps X and its UCS
			// Nord survives the save.
			string target = User.Drawing(_folder, "modele.dwt", "<Filter Name='Structure' Expression='S'><Filter Name='Porteurs' Expression='X' /></Filter><Ucs Name='Nord' />");
			// Opened last, plan.dwg is the active document whose filters the command exports.
			Application.DocumentManager.Open(User.Drawing(_folder, "plan.dwg", ActiveFilters));
			string offered = null;

			User.Run(new ExportFilter().ExpFilter, form =>
			{
				offered = User.Shape(User.Tree(form).Nodes);
				User.Browse(form, target);
				User.Click(form, "Exporter");
			});

			Assert.Equal("Murs[Porteurs],Toits", offered);
			Assert.Equal("Structure=S[Porteurs=X],Murs=M,Toits=T,Nord", User.Shape(target));
		}

		[Fact]
		public void ExportsIntoAnOpenDrawingWithoutSavingIt()
		{
			string target = User.Drawing(_folder, "voisin.dwg", "");
			// Opened before plan.dwg, voisin.dwg stays open but not active, and the filters are
			// expected in its database rather than on disk.
			Database targetDb = Application.DocumentManager.Open(target).Database;
			Application.DocumentManager.Open(User.Drawing(_folder, "plan.dwg", ActiveFilters));

			User.Run(new ExportFilter().ExpFilter, form =>
			{
				User.Browse(form, target);
				User.Click(form, "Exporter");
			});

			Assert.Equal("Murs[Porteurs],Toits", User.Shape(targetDb.LayerFilters.Root.NestedFilters));
			// The file still holds no filters: the command changes only the open database, and
			// nothing in the test saves it.
			Assert.Equal("", User.Shape(target));
		}

		[Fact]
		public void UncheckingANodeLeavesItsSubtreeOutAndDoubleClickShowsTheExpression()
		{
			string fltr = Path.Combine(_folder, "filtres.fltr");
			Application.DocumentManager.Open(User.Drawing(_folder, "plan.dwg", ActiveFilters));
			string tree = null;

			string output = User.Run(new ExportFilter().ExpFilter, form =>
			{
				TreeView trv = User.Tree(form);
				// Unchecking Murs is expected to uncheck Porteurs too, so only Toits is written to
				// the .fltr file.
				trv.Nodes[0].Checked = false;
				tree = User.Shape(trv.Nodes);
				// Nodes[1] is Toits, and its expression T is expected on the command line.
				User.DoubleClick(trv, trv.Nodes[1]);
				User.Browse(form, fltr);
				User.Click(form, "Exporter");
			});

			Assert.Equal("-Murs[-Porteurs],Toits", tree);
			Assert.Contains("Expression du filtre :\n\nT", output);
			Assert.Equal("Toits=T", User.Shape(fltr));
		}

		[Fact]
		public void ReportsAMissingDrawingAndAWrongExtensionAndStaysOpen()
		{
			string missing = Path.Combine(_folder, "absent.dwg");
			Application.DocumentManager.Open(User.Drawing(_folder, "plan.dwg", ActiveFilters));
			bool openAfterMissing = false, openAfterExtension = false;

			string output = User.Run(new ExportFilter().ExpFilter, form =>
			{
				User.Browse(form, missing);
				User.Click(form, "Exporter");
				// Visible is read after each failed click to show that the dialog stayed open
				// after reporting the error.
				openAfterMissing = form.Visible;
				form.Controls.Find("txtFilename", false)[0].Text = Path.Combine(_folder, "filtres.txt");
				User.Click(form, "Exporter");
				openAfterExtension = form.Visible;
				User.Click(form, "Annuler");
			});

			Assert.Contains("Le fichier n'existe pas", output);
			Assert.Contains("Extension incorrecte", output);
			Assert.True(openAfterMissing && openAfterExtension);
			Assert.False(File.Exists(missing));
		}
	}
}
