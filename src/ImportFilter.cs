/*
 * Imports layer filters into the working database from another drawing, a template, or a .fltr XML
 * file. Choosing a file fills a checkbox tree and a name-to-expression map. Filters whose names
 * match a top-level filter in the current drawing are left out, together with their subtrees.
 * Pressing Importer adds each checked node as a nested filter in the same hierarchy and remembers
 * the source format in the registry. The IFTR command only shows the dialog, so all loading
 * happens after the user picks a file.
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
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LayerFilterImportExport
{
	public class ImportFilter : System.Windows.Forms.Form
    {
		#region 制定用户界面
		/// <summary>
		/// Name-to-expression map for the loaded file. It is null if reading a drawing failed, and
		/// partly filled if the XML was invalid.
		/// </summary>
		private Dictionary<string, string> _layerFilters;
		/// <summary>
		/// Names of the current drawing's top-level filters only, rebuilt on each file selection;
		/// nested names are not included.
		/// </summary>
		private List<string> _names;
		/// <summary>
		/// Captured when the form is constructed, so imports go to the database that was working at
		/// that moment.
		/// </summary>
		private Database _curDb = HostApplicationServices.WorkingDatabase;
		private string _filterString;
		/// <summary>
		/// Upper-case extension without the dot, e.g. "FLTR" for "a.fltr"; it selects the reader
		/// and is saved as the preferred format.
		/// </summary>
		private string _extension;

		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.Button btnSelect;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label lblFiles;
		private System.Windows.Forms.Label lblFilter;
		private System.Windows.Forms.TreeView trvFilters;
		private System.Windows.Forms.Label lblFilename;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.btnSelect = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.lblFiles = new System.Windows.Forms.Label();
			this.lblFilter = new System.Windows.Forms.Label();
			this.trvFilters = new System.Windows.Forms.TreeView();
			this.lblFilename = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// btnSelect
			// 
			this.btnSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSelect.Location = new System.Drawing.Point(197, 15);
			this.btnSelect.Name = "btnSelect";
			this.btnSelect.Size = new System.Drawing.Size(75, 23);
			this.btnSelect.TabIndex = 7;
			this.btnSelect.Text = "Parcourir...";
			this.btnSelect.UseVisualStyleBackColor = true;
			this.btnSelect.Click += new System.EventHandler(this.btnSelect_Click);
			// 
			// btnOk
			// 
			this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Enabled = false;
			this.btnOk.Location = new System.Drawing.Point(59, 174);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 9;
			this.btnOk.Text = "Importer";
			this.btnOk.UseVisualStyleBackColor = true;
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(151, 174);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 10;
			this.btnCancel.Text = "Annuler";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// lblFiles
			// 
			this.lblFiles.AutoSize = true;
			this.lblFiles.Location = new System.Drawing.Point(12, 25);
			this.lblFiles.Name = "lblFiles";
			this.lblFiles.Size = new System.Drawing.Size(79, 13);
			this.lblFiles.TabIndex = 11;
			this.lblFiles.Text = "Fichier source :";
			// 
			// lblFilter
			// 
			this.lblFilter.AutoSize = true;
			this.lblFilter.Location = new System.Drawing.Point(12, 76);
			this.lblFilter.Name = "lblFilter";
			this.lblFilter.Size = new System.Drawing.Size(103, 13);
			this.lblFilter.TabIndex = 12;
			this.lblFilter.Text = "Filtres des propriétés";
			// 
			// trvFilters
			// 
			this.trvFilters.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.trvFilters.CheckBoxes = true;
			this.trvFilters.Location = new System.Drawing.Point(15, 93);
			this.trvFilters.Name = "trvFilters";
			this.trvFilters.Size = new System.Drawing.Size(257, 67);
			this.trvFilters.TabIndex = 14;
			this.trvFilters.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.trvFilters_AfterCheck);
			this.trvFilters.DoubleClick += new System.EventHandler(this.trvFilters_DoubleClick);
			// 
			// lblFilename
			// 
			this.lblFilename.AutoSize = true;
			this.lblFilename.Location = new System.Drawing.Point(15, 42);
			this.lblFilename.Name = "lblFilename";
			this.lblFilename.Size = new System.Drawing.Size(0, 13);
			this.lblFilename.TabIndex = 15;
			// 
			// ImportFilter
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(284, 212);
			this.ControlBox = false;
			this.Controls.Add(this.lblFilename);
			this.Controls.Add(this.trvFilters);
			this.Controls.Add(this.lblFilter);
			this.Controls.Add(this.lblFiles);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.btnSelect);
			this.MinimumSize = new System.Drawing.Size(300, 250);
			this.Name = "ImportFilter";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Importer des filtres";
			this.ResumeLayout(false);
			this.PerformLayout();
        }

        #endregion

		#endregion

		/// <summary>
		/// Same format-ordering logic as the export form, reading the same registry value.
		/// </summary>
		public ImportFilter()
		{
			InitializeComponent();

			string ext = GetFileFormat();

			if(ext != null)
			{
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
		/// Clears any previous tree before loading, so a new selection replaces earlier content
		/// rather than adding to it.
		/// </summary>
		private void btnSelect_Click(object sender, System.EventArgs e)
		{
			trvFilters.Nodes.Clear();

			string filename = null;

			OpenFileDialog ofd = new OpenFileDialog();

			ofd.Filter = _filterString;
			
			
			if(ofd.ShowDialog()==DialogResult.OK)
			{
				filename = ofd.FileName; 
				lblFilename.Text = filename;

				btnOk.Enabled = true;

				// Must be filled before reading the source, because both readers consult it to
				// skip existing names.
				LayerFilterCollection lfc = this._curDb.LayerFilters.Root.NestedFilters;
				_names = new List<string>();
				foreach (LayerFilter fltr in lfc)
				{
					_names.Add(fltr.Name);
				}

				this._extension = Path.GetExtension(filename).TrimStart(new char[]{'.'}).ToUpper();

				// fltr格式使用XML方式存储，直接读取文件即可。
				// .dwg .dwt格式需要读取数据库。
				_layerFilters  = _extension == "FLTR" ? ReadXmlFile(filename) : GetFilters(filename);

				this.trvFilters.ExpandAll();
			}
		}
		
		#region Event handlers
		
		/// <summary>
		/// 将父节点的选择状态刷新到所有子节点
		/// </summary>
		private void trvFilters_AfterCheck(object sender, TreeViewEventArgs e)
		{
			// Checking a node also checks its parent, recursing upward, so every checked node
			// keeps checked ancestors.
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
		/// Shows the selected node's expression, looked up by its text.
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
		/// The button's DialogResult of OK closes the dialog after this handler runs.
		/// </summary>
		private void btnOk_Click(object sender, EventArgs e)
		{
			LayerFilterTree lft = _curDb.LayerFilters;
			//递归写入filter
			AddFilters(lft, lft.Root,trvFilters.Nodes);

			lblFilename.Text = string.Empty;
			this.trvFilters.Nodes.Clear();

			btnOk.Enabled = false;

			SetFileFormat(_extension);
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{			
			lblFilename.Text = string.Empty;
			this.trvFilters.Nodes.Clear();
			btnOk.Enabled = false;		
		}

		#endregion

		/// <summary>
		/// Adds a new filter for each checked node under lFltr, recursing with the new filter as
		/// parent. Name clashes were removed when the tree was built, so no check is made here.
		/// </summary>
		private void AddFilters(LayerFilterTree lft,LayerFilter lFltr, TreeNodeCollection tnc)
		{
			LayerFilterCollection lfc = lFltr.NestedFilters;

			for (int i = 0; i < tnc.Count; i++)
			{
				TreeNode curTn = tnc[i];
				if (curTn.Checked)
				{
					string name = curTn.Text;
					LayerFilter newFilter = new LayerFilter();
					newFilter.Name = name;
					newFilter.FilterExpression = _layerFilters[name];
					lfc.Add(newFilter);
					// Reassigning the tree applies each added filter to the database.
					_curDb.LayerFilters = lft;

					if (curTn.FirstNode != null)
					{
						AddFilters(lft, newFilter, curTn.Nodes);
					}
				}
			}
		}

		/// <summary>
		/// On any load or parse error the alert is shown and the entries read so far are returned.
		/// </summary>
		private Dictionary<string, string> ReadXmlFile(string filename)
		{
			Dictionary<string, string> filters = new Dictionary<string, string>();
			
			try
			{
				// .NET的XML操作功能还是比较简单，
				// 不管了，所有节点随便读吧，只要能对得上图层组，得到表达式就行了。
				XmlDocument xmldoc = new XmlDocument();
				// With no resolver, loading resolves no external resources referenced by the file.
				xmldoc.XmlResolver = null;
				xmldoc.Load(filename);
				// Index 1 skips the XML declaration and reaches the LayerFilter root written by
				// the export, whose children are the filter elements.
				GetNestedNodes(xmldoc.ChildNodes[1].ChildNodes, trvFilters.Nodes, filters);
			}
			catch
			{
				Application.ShowAlertDialog("Fichier XML non valide");
			}


			return filters;
		}

		private void GetNestedNodes(XmlNodeList xmlNodes, TreeNodeCollection treeNodes, Dictionary<string, string> filters)
		{
			string name;
			TreeNode node;
			foreach (XmlNode xmlNode in xmlNodes)
			{
				// Attribute 0 is the name and attribute 1 the expression, matching the order in
				// which the export writes them.
				name = xmlNode.Attributes[0].Value;
				if(!_names.Contains(name))
				{
					node = treeNodes.Add(name);
					node.Checked = true;

					filters[name] = xmlNode.Attributes[1].Value;

					//每一层肯定是匹配的，只要一个匹配上就可以继续判断下面的
					if (xmlNode.HasChildNodes)
					{
						GetNestedNodes(xmlNode.ChildNodes, node.Nodes, filters);
					}
				}
			}

		}

		/// <summary>
		/// 从图形文件中读取LayerFilter表达式
		/// </summary>
		private Dictionary<string, string> GetFilters(string filename)
		{
			// An open document is read under a lock; otherwise the file is loaded into a side
			// database that is disposed after reading. Returns null if the file cannot be read.
			Dictionary<string, string> filters = new Dictionary<string, string>();

			DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
			bool isopened = false;
			foreach (Document d in dm)
			{
				if (d.Name == filename)
				{
					using (DocumentLock dl = d.LockDocument())
					{
						LayerFilterTree lft = d.Database.LayerFilters;
						LayerFilterCollection lfc = lft.Root.NestedFilters;
						GetNestedFilters(lfc, trvFilters.Nodes, filters);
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
						db.ReadDwgFile(filename, FileShare.Read, false, "");
					}
					catch (System.Exception)
					{
						Application.ShowAlertDialog("Impossible d'accéder au fichier :\n'" + filename + "'");
						return null;
					}
					LayerFilterTree lft = db.LayerFilters;
					LayerFilterCollection lfc = lft.Root.NestedFilters;
					GetNestedFilters(lfc, trvFilters.Nodes, filters);
				}
			}
			return filters;
		}

		/// <summary>
		/// Mirrors GetNestedNodes for drawing data, also skipping filters where IsIdFilter is true
		/// and their subtrees.
		/// </summary>
		private void GetNestedFilters(LayerFilterCollection lfc, TreeNodeCollection treeNodes, Dictionary<string, string> filters)
		{
			string name;
			TreeNode node;

			foreach (LayerFilter fltr in lfc)
			{
				name = fltr.Name;
				if (!fltr.IsIdFilter)
				{										
					if(!_names.Contains(name))
					{
						node = treeNodes.Add(name);
						node.Checked = true;

						filters[name] = fltr.FilterExpression;

						if(fltr.NestedFilters.Count != 0)
						{
							this.GetNestedFilters(fltr.NestedFilters, node.Nodes, filters);
						}
					}
				}
			}
		}

		// 初始化信息保存到注册表中
		// 以便下次打开文件时直接打开对应的格式
		private string GetFileFormat()
		{
			using (RegistryKey config = Registry.CurrentUser.CreateSubKey(@"Software\FenraVan\CADnorm\LayerFilterImportExport"))
			{
				return (string)config.GetValue("FileFormat", "DWG");
			}

		}

		/// <summary>
		/// Called after each import with the selected file's extension.
		/// </summary>
		private void SetFileFormat(string ext)
		{
			using (RegistryKey config = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\FenraVan\CADnorm\LayerFilterImportExport"))
			{
				config.SetValue("FileFormat", ext);
			}

		}

        #region CAD命令定义
		/// <summary>
		/// AutoCAD命令ＩＦＴＲ
		/// </summary>
        [CommandMethod("IFTR")]
		public void ImpFilter()
		{
			Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(this);
		}
        #endregion
    }
}
