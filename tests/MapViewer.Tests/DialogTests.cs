using System.Linq;
using System.Windows.Forms;
using MapViewer;
using MapViewer.Forms;
using Xunit;

public class DialogTests
{
	private static DialogResult ShowAndAnswer(Form form, System.Action<Form> answer)
	{
		form.Shown += (s, e) => form.BeginInvoke(new MethodInvoker(() => answer(form)));
		return form.ShowDialog();
	}

	private static void Click(Form form, DialogResult result)
	{
		form.Controls.OfType<Button>().Single(b => b.DialogResult == result).PerformClick();
	}

	[Fact]
	public void RouteVertexFormShowsTheVertexAndHandsBackTheEdit()
	{
		D.Init();
		string shownName = null;
		bool shownKeyPoint = false;
		var form = new RouteVertexForm { VertexName = "Gate", IsKeyPoint = true };

		var result = ShowAndAnswer(form, f =>
		{
			shownName = f.Controls.OfType<TextBox>().Single().Text;
			shownKeyPoint = f.Controls.OfType<CheckBox>().Single().Checked;
			f.Controls.OfType<TextBox>().Single().Text = "North gate";
			f.Controls.OfType<CheckBox>().Single().Checked = false;
			Click(f, DialogResult.OK);
		});

		Assert.Equal("Gate", shownName);
		Assert.True(shownKeyPoint);
		Assert.Equal(DialogResult.OK, result);
		Assert.Equal("North gate", form.VertexName);
		Assert.False(form.IsKeyPoint);
	}

	[Fact]
	public void FormSearchGivesTheTypedTextOnlyOnOk()
	{
		foreach (var button in new[] { DialogResult.OK, DialogResult.Cancel })
		{
			var form = new FormSearch(null);
			form.InitializeComponent();
			ShowAndAnswer(form, f =>
			{
				f.Controls.OfType<TextBox>().Single().Text = "Bank";
				Click(f, button);
			});
			Assert.Equal(button == DialogResult.OK ? "Bank" : "", form.SearchString);
		}
	}
}
