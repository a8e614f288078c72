/*
 * A fixed-size dialog for editing one route vertex. The caller sets VertexName and IsKeyPoint,
 * shows the form, and after OK reads them back; both properties pass straight through to the text
 * box and check box. The buttons carry DialogResult values, so either one closes a dialog shown
 * with ShowDialog and sets its result. AcceptButton and CancelButton let Enter and Escape act as
 * them.
 */
using System.Windows.Forms;

namespace MapViewer.Forms
{
	/// <summary>
	/// Свойства вершины маршрута: название и признак ключевой точки
	/// </summary>
	public class RouteVertexForm : Form
	{
		private readonly TextBox textBoxName;
		private readonly CheckBox checkBoxKeyPoint;

		/// <summary>
		/// Название вершины
		/// </summary>
		public string VertexName
		{
			get { return textBoxName.Text; }
			set { textBoxName.Text = value; }
		}

		/// <summary>
		/// Признак ключевой точки
		/// </summary>
		public bool IsKeyPoint
		{
			get { return checkBoxKeyPoint.Checked; }
			set { checkBoxKeyPoint.Checked = value; }
		}

		public RouteVertexForm()
		{
			D.Init();
			Text = D.W("Route point");
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			ClientSize = new System.Drawing.Size(280, 110);

			var labelName = new Label { Text = D.W("Name"), Left = 10, Top = 12, Width = 70 };
			textBoxName = new TextBox { Left = 85, Top = 10, Width = 185 };
			checkBoxKeyPoint = new CheckBox { Text = D.W("Key point"), Left = 85, Top = 40, Width = 185 };
			var buttonOk = new Button { Text = D.W("OK"), DialogResult = DialogResult.OK, Left = 110, Top = 75, Width = 75 };
			var buttonCancel = new Button { Text = D.W("Cancel"), DialogResult = DialogResult.Cancel, Left = 195, Top = 75, Width = 75 };

			Controls.AddRange(new Control[] { labelName, textBoxName, checkBoxKeyPoint, buttonOk, buttonCancel });
			AcceptButton = buttonOk;
			CancelButton = buttonCancel;
		}
	}
}
