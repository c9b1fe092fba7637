using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.LayerManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LayerFilterImportExport.Tests
{
	/// <summary>
	/// Drives the modal dialogs as a user does, from timers started before each modal call, and
	/// writes the stand-in drawings that the tests open.
	/// </summary>
	internal static class User
	{
		private static Exception _failure;

		/// <summary>Runs the command; user acts on its dialog. Returns what was shown on the command line.</summary>
		public static string Run(Action command, Action<Form> user)
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(output);
			try
			{
				Later(() => user(Application.OpenForms.Cast<Form>().Last()));
				command();
			}
			finally
			{
				Console.SetOut(console);
			}
			Exception failure = _failure;
			_failure = null;
			if (failure != null)
			{
				throw failure;
			}
			return output.ToString();
		}

		/// <summary>Clicks Parcourir... and picks fileName in the file dialog; returns its file types.</summary>
		public static string Browse(Form form, string fileName)
		{
			string types = null;
			Later(() =>
			{
				Form dialog = Application.OpenForms.Cast<Form>().Last();
				ComboBox typeList = dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Items.Count > 0);
				types = string.Join("|", typeList.Items.Cast<object>());
				dialog.ActiveControl.Text = fileName;
				dialog.Controls.OfType<Button>().Single(b => b.Text == "Save" || b.Text == "Open").PerformClick();
			});
			Click(form, "Parcourir...");
			return types;
		}

		public static void Click(Form form, string text)
		{
			form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
		}

		public static TreeView Tree(Form form)
		{
			return form.Controls.OfType<TreeView>().Single();
		}

		public static void DoubleClick(TreeView tree, TreeNode node)
		{
			tree.SelectedNode = node;
			typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tree, new object[] { EventArgs.Empty });
		}

		public static string Drawing(string folder, string name, string filters)
		{
			string path = Path.Combine(folder, name);
			File.WriteAllText(path, "<Drawing>" + filters + "</Drawing>");
			return path;
		}

		public static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		}

		/// <summary>A file's elements as "name=expression[nested],...", a drawing's and a .fltr's alike.</summary>
		public static string Shape(string file)
		{
			return Shape<XElement>(XDocument.Load(file).Root.Elements(), e => string.Join("=", e.Attributes().Select(a => a.Value)), e => e.Elements());
		}

		public static string Shape(LayerFilterCollection filters)
		{
			return Shape<LayerFilter>(filters, f => f.Name, f => f.NestedFilters);
		}

		/// <summary>Unchecked nodes are marked with a minus.</summary>
		public static string Shape(TreeNodeCollection nodes)
		{
			return Shape<TreeNode>(nodes, n => (n.Checked ? "" : "-") + n.Text, n => n.Nodes);
		}

		private static string Shape<T>(IEnumerable items, Func<T, string> label, Func<T, IEnumerable> nested)
		{
			return string.Join(",", items.Cast<T>().Select(item =>
			{
				string inner = Shape(nested(item), label, nested);
				return label(item) + (inner.Length == 0 ? "" : "[" + inner + "]");
			}));
		}

		/// <summary>Runs step once the modal loop that the caller opens next is running.</summary>
		private static void Later(Action step)
		{
			Timer timer = new Timer();
			timer.Interval = 200;
			timer.Tick += (sender, e) =>
			{
				timer.Dispose();
				try
				{
					step();
				}
				catch (Exception ex)
				{
					_failure = _failure ?? ex;
					foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
					{
						form.Close();
					}
				}
			};
			timer.Start();
		}
	}
}
