/*
 * Runs the import command into the active drawing from a template, an open drawing and a .fltr
 * file, checking which filters are offered, what is added, and how a broken file is reported.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LayerFilterImportExport.Tests
{
	public class ImportFilterTests
	{
		private readonly string _folder = User.NewFolder();

		[Fact]
		public void ImportsTheMissingFiltersFromAClosedTemplateThenFromAnOpenDrawing()
		{
			// Murs already exists in plan.dwg and Choix is an ID filter, so only Sols with its
			// nested Dalles is expected on offer.
			string template = User.Drawing(_folder, "modele.dwt",
				"<Filter Name='Murs' Expression='X' /><Filter Name='Choix' IdFilter='true' />" +
				"<Filter Name='Sols' Expression='S'><Filter Name='Dalles' Expression='D' /></Filter>");
			string neighbour = User.Drawing(_folder, "voisin.dwg", "<Filter Name='Toits' Expression='T' />");
			Application.DocumentManager.Open(neighbour);
			// Only the open document still holds Toits.
			File.WriteAllText(neighbour, "<Drawing />");
			string plan = User.Drawing(_folder, "plan.dwg", "<Filter Name='Murs' Expression='M' />");
			// Opened last, plan.dwg is the active document that both imports are expected to fill.
			Database db = Application.DocumentManager.Open(plan).Database;
			string offered = null, types = null;

			User.Run(new ImportFilter().ImpFilter, form =>
			{
				User.Browse(form, template);
				offered = User.Shape(User.Tree(form).Nodes);
				User.Click(form, "Importer");
			});
			User.Run(new ImportFilter().ImpFilter, form =>
			{
				types = User.Browse(form, neighbour);
				User.Click(form, "Importer");
			});

			Assert.Equal("Sols[Dalles]", offered);
			// Murs keeps its place, and Toits, taken from the open neighbour rather than its
			// emptied file, comes after the template's filters.
			Assert.Equal("Murs,Sols[Dalles],Toits", User.Shape(db.LayerFilters.Root.NestedFilters));
			Assert.StartsWith("Gabarit (*.dwt)", types);
		}

		[Fact]
		public void ImportsTheFltrFileThatExportWrote()
		{
			// Stores DWT as the file format under the current user's key; the export dialog is
			// then expected to list the template type first.
			using (RegistryKey config = Registry.CurrentUser.CreateSubKey(@"Software\FenraVan\CADnorm\LayerFilterImportExport"))
			{
				config.SetValue("FileFormat", "DWT");
			}
			string fltr = Path.Combine(_folder, "filtres.fltr");
			Application.DocumentManager.Open(User.Drawing(_folder, "plan.dwg",
				"<Filter Name='Murs' Expression='M'><Filter Name='Porteurs' Expression='P' /></Filter><Filter Name='Toits' Expression='T' />"));
			string exportTypes = null, importTypes = null;

			User.Run(new ExportFilter().ExpFilter, form =>
			{
				exportTypes = User.Browse(form, fltr);
				User.Click(form, "Exporter");
			});
			// Opened after the export, vide.dwg becomes active; its own Toits=Y is expected to
			// stay first, with only Murs and Porteurs added.
			Database db = Application.DocumentManager.Open(User.Drawing(_folder, "vide.dwg", "<Filter Name='Toits' Expression='Y' />")).Database;
			User.Run(new ImportFilter().ImpFilter, form =>
			{
				importTypes = User.Browse(form, fltr);
				User.Click(form, "Importer");
			});

			Assert.StartsWith("Gabarit (*.dwt)", exportTypes);
			Assert.Equal("Murs=M[Porteurs=P],Toits=T", User.Shape(fltr));
			Assert.StartsWith("Filtre de calque (*.fltr)", importTypes);
			Assert.Equal("Toits,Murs[Porteurs]", User.Shape(db.LayerFilters.Root.NestedFilters));
		}

		[Fact]
		public void ReportsAnInvalidFltrFile()
		{
			string fltr = Path.Combine(_folder, "casse.fltr");
			// The root element is never closed, so the file cannot be parsed as XML.
			File.WriteAllText(fltr, "<LayerFilter>");
			Application.DocumentManager.Open(User.Drawing(_folder, "plan.dwg", ""));

			string output = User.Run(new ImportFilter().ImpFilter, form =>
			{
				User.Browse(form, fltr);
				User.Click(form, "Annuler");
			});

			Assert.Contains("Fichier XML non valide", output);
		}
	}
}
