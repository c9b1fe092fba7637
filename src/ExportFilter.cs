/*
 * Lets the user copy the current drawing's layer filters into another drawing or template, or save
 * them to an XML .fltr file. The EFTR command fills a checkbox tree and a name-to-expression map
 * from the active drawing's nested filters, then shows the form modally. The tree's checked nodes
 * drive both export paths. For drawings, AddFilters inserts the checked filters into the target's
 * filter tree. For .fltr, WriteXmlElement writes the checked nodes as nested elements. The last
 * export format is stored in the current user's registry key so the next session's file dialog
 * lists it first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Text;
using System.ComponentModel;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LayerFilterImportExport
{
	public class ExportFilter : System.Windows.Forms.Form
    {
        #region 制定用户界面

		/// <summary>
		/// Filter string for the SaveFileDialog; the constructor chooses its entry order so that
		/// the last used format comes first.
		/// </summary>
		private string _filterString;
		private string _fileName;
		/// <summary>
		/// Maps a filter name to its expression; built by ExpFilter and GetNested and read by
		/// export and double-click. Keys are names only, so two filters with the same name at
		/// different depths keep the expression read last.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, string> _layerFilters;

        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TreeView trvFilters;
        private System.Windows.Forms.Label lblFilter;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnSelect;
        private System.Windows.Forms.Label lblFiles;
        private System.Windows.Forms.TextBox txtFilename;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.trvFilters = new System.Windows.Forms.TreeView();
            this.lblFilter = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnSelect = new System.Windows.Forms.Button();
            this.lblFiles = new System.Windows.Forms.Label();
            this.txtFilename = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // trvFilters
            // 
            this.trvFilters.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trvFilters.CheckBoxes = true;
            this.trvFilters.Location = new System.Drawing.Point(15, 93);
            this.trvFilters.Name = "trvFilters";
            this.trvFilters.Size = new System.Drawing.Size(265, 78);
            this.trvFilters.TabIndex = 21;
            this.trvFilters.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.trvFilters_AfterCheck);
            this.trvFilters.DoubleClick += new System.EventHandler(this.trvFilters_DoubleClick);
            // 
            // lblFilter
            // 
            this.lblFilter.AutoSize = true;
            this.lblFilter.Location = new System.Drawing.Point(12, 76);
            this.lblFilter.Name = "lblFilter";
            this.lblFilter.Size = new System.Drawing.Size(103, 13);
            this.lblFilter.TabIndex = 19;
            this.lblFilter.Text = "Filtres des propriétés";
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(155, 185);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 17;
            this.btnCancel.Text = "Annuler";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnOk.Enabled = false;
            this.btnOk.Location = new System.Drawing.Point(63, 185);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 16;
            this.btnOk.Text = "Exporter";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnSelect
            // 
            this.btnSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelect.Location = new System.Drawing.Point(205, 15);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size(75, 23);
            this.btnSelect.TabIndex = 15;
            this.btnSelect.Text = "Parcourir...";
            this.btnSelect.UseVisualStyleBackColor = true;
            this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
            // 
            // lblFiles
            // 
            this.lblFiles.AutoSize = true;
            this.lblFiles.Location = new System.Drawing.Point(12, 25);
            this.lblFiles.Name = "lblFiles";
            this.lblFiles.Size = new System.Drawing.Size(69, 13);
            this.lblFiles.TabIndex = 18;
            this.lblFiles.Text = "Fichier cible :";
            // 
            // txtFilename
            // 
            this.txtFilename.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtFilename.Location = new System.Drawing.Point(15, 41);
            this.txtFilename.Name = "txtFilename";
            this.txtFilename.Size = new System.Drawing.Size(265, 20);
            this.txtFilename.TabIndex = 22;
            // 
            // ExportFilter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 223);
            this.ControlBox = false;
            this.Controls.Add(this.txtFilename);
            this.Controls.Add(this.trvFilters);
            this.Controls.Add(this.lblFilter);
            this.Controls.Add(this.lblFiles);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnSelect);
            this.MinimumSize = new System.Drawing.Size(300, 250);
            this.Name = "ExportFilter";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Exporter de filtres";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        #endregion

        /// <summary>
        /// Reads the remembered format and orders the dialog filter entries to match.
        /// </summary>
        public ExportFilter()
		{
            InitializeComponent();

            string ext = GetFileFormat();
			if(ext != null)
			{
				// For example, a stored "DWT" puts the template entry first, and any unknown value
				// falls back to the drawing-first order.
				switch(ext)
				{
					
					case "FLTR":
						_filterString = "Filtre de calque (*.fltr)|*.fltr|Gabarit (*.dwt)|*.dwt|Dessin (*.dwg*)|*.dwg";
						break;
					case "DWT":
						_filterString = "Gabarit (*.dwt)|*.dwt|Dessin (*.dwg*)|*.dwg|Filtre de calque (*.fltr)|*.fltr";
						break;
					default:
						_filterString = "Dessin (*.dwg*)|*.dwg|Gabarit (*.dwt)|*.dwt|Filtre de calque (*.fltr)|*.fltr";
						break;
						
				}
			}
			else
			{
				_filterString = "Dessin (*.dwg*)|*.dwg|Gabarit (*.dwt)|*.dwt|Filtre de calque (*.fltr)|*.fltr";
			}
			
		}

		/// <summary>
		/// The chosen path is only recorded here; btnOk_Click re-reads the text box, so a path
		/// typed or edited by hand is what gets exported.
		/// </summary>
		private void btnSelect_Click(object sender, EventArgs e)
		{
			SaveFileDialog sfd = new SaveFileDialog();

			sfd.Filter = _filterString;
			// Existence and overwrite checks are done in btnOk_Click by extension: drawings must
			// already exist and are modified in place, and only .fltr asks before overwriting.
			sfd.CheckFileExists= false;
			sfd.OverwritePrompt = false;

			if(sfd.ShowDialog()==DialogResult.OK)
			{
				_fileName = sfd.FileName;

				btnOk.Enabled = true;
				txtFilename.Text = _fileName;
			}
			
		}

		/// <summary>
		/// Unchecking a node clears its direct children, and each of those changes raises this
		/// handler again, so the whole subtree is cleared. Checking a node checks its parent, which
		/// recurses up to the root. As a result, a checked node always has checked ancestors.
		/// </summary>
		private void trvFilters_AfterCheck(object sender, TreeViewEventArgs e)
		{
			TreeNode checkedNode = e.Node;
			if (!checkedNode.Checked)
			{
				if (checkedNode.FirstNode != null)
				{
					foreach (TreeNode node in checkedNode.Nodes)
					{
						node.Checked = false;
					}
				}
			}
			else
			{
				if (checkedNode.Parent != null)
				{
					checkedNode.Parent.Checked = true;
				}
			}
		}

		/// <summary>
		/// Expands the tree and shows the selected filter's expression, looked up by node text in
		/// _layerFilters.
		/// </summary>
		private void trvFilters_DoubleClick(object sender, EventArgs e)
		{
			this.trvFilters.ExpandAll();

			if (this.trvFilters.SelectedNode == null)
			{
				return;
			}

			string key = this.trvFilters.SelectedNode.Text;
			Application.ShowAlertDialog("Expression du filtre :\n\n" + _layerFilters[key]);
		}

		/// <summary>
		/// Dispatches on the file extension, compared case-insensitively: .dwg or .dwt goes to
		/// DoExport, .fltr goes to WriteXmlFile, and anything else is rejected while the dialog
		/// stays open.
		/// </summary>
		private void btnOk_Click(object sender, EventArgs e)
		{
			_fileName = txtFilename.Text;

			// Takes the text after the last dot. For "C:\plans\site.DWG" this gives "DWG"; with no
			// dot, LastIndexOf returns -1 and the whole string is used.
			string curr_format = _fileName.Substring(_fileName.LastIndexOf('.') + 1);
			
			if (curr_format.ToUpper() == "DWG" | curr_format.ToUpper() == "DWT")
			{
				if(!File.Exists(_fileName))
				{
					Application.ShowAlertDialog("Le fichier n'existe pas");
					this.txtFilename.Focus();
					return;
				}

				DoExport();
				// The format is remembered only after an export attempt, even if DoExport reported
				// an access error.
				SetFileFormat(curr_format.ToUpper());
			}
			else if (curr_format.ToUpper() == "FLTR")
			{  
				if(File.Exists(_fileName))
				{
					string msg = "Le fichier existe déjà\nVoulez vous l'écraser ?";
					if(MessageBox.Show(msg, "Export Filter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
					{
						this.txtFilename.Focus();
						return;
					}
				}

				
				WriteXmlFile();
				SetFileFormat("FLTR");
			}
			else
			{
				Application.ShowAlertDialog("Extension incorrecte");
				this.txtFilename.Focus();
				return;
			}
			
			// Resets the form and sets DialogResult, which closes the modal dialog opened by
			// ExpFilter.
			txtFilename.Text = string.Empty;
			this.trvFilters.Nodes.Clear();
			
			btnOk.Enabled = false;
			this.DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Only resets the controls; the button's DialogResult of Cancel is what closes the dialog.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			txtFilename.Text = string.Empty;
			this.trvFilters.Nodes.Clear();
			btnOk.Enabled = false;
		}

		/// <summary>
		/// Writes a LayerFilter root element holding the checked filters in tree order. Any
		/// exception is shown as an alert instead of being thrown to AutoCAD.
		/// </summary>
		private void WriteXmlFile()
		{
			try
			{
				using (XmlTextWriter writer = new XmlTextWriter (_fileName,Encoding.UTF8))
				{		
					writer.Formatting = Formatting.Indented; 

					writer.WriteStartDocument();
					
					writer.WriteStartElement("LayerFilter");
					
					WriteXmlElement(writer, trvFilters.Nodes);
					
					writer.WriteEndElement();	
				
					
					writer.WriteEndDocument();
					
					writer.Flush();
				}

			}
			catch (System.Exception e)
			{
				Application.ShowAlertDialog("\nErreur Système: \n" + e.Message ); 
			}
		}
		
		/// <summary>
		/// Writes a filter element with name and expression attributes for each checked node and
		/// nests its children inside it. An unchecked node leaves out its whole subtree.
		/// ImportFilter reads these attributes by position, so their order matters.
		/// </summary>
		private void WriteXmlElement(XmlTextWriter writer, TreeNodeCollection tnc)
		{
			foreach (TreeNode tn in tnc)
			{
				if (tn.Checked)
				{
					writer.WriteStartElement("filter");
					writer.WriteAttributeString("name", tn.Text);

					writer.WriteAttributeString("expression", this._layerFilters[tn.Text]);
					WriteXmlElement(writer, tn.Nodes);

					writer.WriteEndElement();
				}
			}
		}

		/// <summary>
		/// A drawing already open in AutoCAD is changed in memory under a document lock and is not
		/// saved here. Any other file is read into a side database, updated and saved back over the
		/// same path.
		/// </summary>
		private void DoExport()
		{
			DocumentCollection docsCollection= Application.DocumentManager;
			bool isopened = false;
			foreach (Document d in docsCollection)
			{
				// Matches on the document's full path string exactly as returned by the dialog or
				// text box.
				if (d.Name == _fileName)
				{
					using (DocumentLock dl = d.LockDocument())
					{
						Database db = d.Database;
						LayerFilterTree lft = db.LayerFilters;
						List<string> names = new List<string>();
						// Collects every filter name at all depths of the target, so AddFilters
						// can skip names the target already has.
						GetFilterNames(lft.Root, names);
						AddFilters(db, lft, lft.Root, trvFilters.Nodes, names);
						
					}
					isopened = true;
					break;
				}
			}
			if (!isopened)
			{
				using (Database db = new Database(false, true))
				{
					try
					{
						db.ReadDwgFile(_fileName, FileShare.Read, false,"");
						LayerFilterTree lft = db.LayerFilters;
						List<string> names = new List<string>();
						GetFilterNames(lft.Root, names);
						AddFilters(db, lft, lft.Root, trvFilters.Nodes, names);
						// Saves over the source file in the DwgVersion.AC1027 format; a read or
						// save failure ends in the alert below.
						db.SaveAs(_fileName, DwgVersion.AC1027);
					}
					catch (System.Exception)
					{
						Application.ShowAlertDialog("Impossible d'accéder au fichier : \n'" + _fileName + "'");
						return;
					}
				}
			}
			
			
		}

		/// <summary>
		/// Walks the tree nodes in parallel with the target filter's NestedFilters, adding a new
		/// filter for each checked node under layerFilter. Children are added beneath the filter
		/// just created, so the tree's nesting is reproduced.
		/// </summary>
		private void AddFilters(Database db, LayerFilterTree lft, LayerFilter layerFilter, TreeNodeCollection tnc, List<string> names)
		{
			LayerFilterCollection lc = layerFilter.NestedFilters;
			
			for (int i = 0; i < tnc.Count; i++)
			{
				TreeNode curTn = tnc[i];
				string name = curTn.Text;
				// A checked node whose name already exists in the target is skipped together with
				// all its children.
				if (curTn.Checked && !names.Contains(name))
				{
					LayerFilter newFilter = new LayerFilter();
					newFilter.Name = name;
					newFilter.FilterExpression = _layerFilters[name];
					lc.Add(newFilter);
					// Assigning the tree back to the database is what applies the added filter.
					db.LayerFilters = lft;

					if (curTn.FirstNode != null)
					{
						AddFilters(db, lft, newFilter, curTn.Nodes, names);
					}
				}
			}
		}

		/// <summary>
		/// Depth-first: adds each filter's name and then its descendants' names to the shared list.
		/// </summary>
		private void GetFilterNames(LayerFilter layerFilter, List<string> names)
		{
			LayerFilterCollection lfc = layerFilter.NestedFilters;
			foreach (LayerFilter fltr in lfc)
			{
				names.Add(fltr.Name);
				GetFilterNames(fltr, names);
			}
		}
		/// <summary>
		/// Recurse method.
		/// </summary>
		private void GetNested(LayerFilter layFltr, TreeNode node)
		{
			// Recursively adds a checked child node and a map entry for each nested filter.
			// Filters where IsIdFilter is true are skipped along with their children, so only
			// expression-based filters appear.
			LayerFilterCollection lfc = layFltr.NestedFilters;

			string name;
			TreeNode childNode;
			
			foreach (LayerFilter fltr in lfc)
			{
				name = fltr.Name;
				if (!fltr.IsIdFilter)
				{
					childNode = node.Nodes.Add(name);
					childNode.Checked = true;

					this._layerFilters[name] = fltr.FilterExpression;

					GetNested(fltr, childNode);
				}
			}

		}

		/// <summary>
		/// CreateSubKey opens the key, creating it if it is missing; with no stored value the
		/// result is "DWG".
		/// </summary>
		private string GetFileFormat()
		{
			using(RegistryKey config = Registry.CurrentUser.CreateSubKey(@"Software\FenraVan\CADnorm\LayerFilterImportExport"))
			{
				return (string)config.GetValue("FileFormat", "DWG");
			}
			
		}

		/// <summary>
		/// Stores the extension in upper case as passed by the caller, for the next constructor to
		/// read.
		/// </summary>
		private void SetFileFormat(string ext)
		{
			using(RegistryKey config = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\FenraVan\CADnorm\LayerFilterImportExport"))
			{
				config.SetValue("FileFormat", ext);
			}
			
		}

        #region Command
        /// <summary>
        /// Must run before the dialog is useful, since it is the only place the tree and
        /// _layerFilters are filled for export.
        /// </summary>
        [CommandMethod("EFTR")]
		public void ExpFilter()
		{
			// Top-level filters with these names are not offered for export.
			List<string> this_file_not_export_filter = new List<string>();
            this_file_not_export_filter.Add("Tous les calques utilisés");
            this_file_not_export_filter.Add("Nouveaux calques non rapprochés");
            this_file_not_export_filter.Add("Remplacements de fenêtre");

			Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
			LayerFilterCollection lfc = db.LayerFilters.Root.NestedFilters;


			this._layerFilters = new Dictionary<string, string>();
			

			foreach (LayerFilter lft in lfc)
			{
				string name = lft.Name;
                if (lft.IsIdFilter) continue;
                if (this_file_not_export_filter.Contains(name)) continue;
				TreeNode node = trvFilters.Nodes.Add(name);
				node.Checked = true;

				this._layerFilters[name] = lft.FilterExpression;

				GetNested(lft, node);
			}

			trvFilters.ExpandAll();

			// Shown modally through AutoCAD, so the command waits until the dialog closes.
			Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(this);
		}
        #endregion

	}
}
