/*
 * A find dialog built in code: InitializeComponent lays out a text box with OK and Cancel buttons,
 * and Enter and Escape act as those buttons.
 */
using System.Windows.Forms;

namespace MapViewer
{
	/// <summary>
	/// Поиск объекта карты по названию
	/// </summary>
	public class FormSearch : Form
	{
		private TextBox textBoxSearch;

		/// <summary>
		/// Введённый текст, если пользователь подтвердил поиск, иначе ""
		/// </summary>
		public string SearchString
		{
			get { return DialogResult == DialogResult.OK ? textBoxSearch.Text : ""; }
		}

		/// <param name="map">Карта, в которой ищется объект</param>
		public FormSearch(Map map)
		{
		}

		public void InitializeComponent()
		{
			D.Init();
			Text = D.W("Find");
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			ClientSize = new System.Drawing.Size(280, 75);

			textBoxSearch = new TextBox { Left = 10, Top = 10, Width = 260 };
			var buttonOk = new Button { Text = D.W("OK"), DialogResult = DialogResult.OK, Left = 110, Top = 40, Width = 75 };
			var buttonCancel = new Button { Text = D.W("Cancel"), DialogResult = DialogResult.Cancel, Left = 195, Top = 40, Width = 75 };

			Controls.AddRange(new Control[] { textBoxSearch, buttonOk, buttonCancel });
			AcceptButton = buttonOk;
			CancelButton = buttonCancel;
		}
	}
}
