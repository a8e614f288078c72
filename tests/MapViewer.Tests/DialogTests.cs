/*
 * Drives the dialogs through their real modal loops. Each test clears the loaded localization,
 * shows the form with ShowDialog and answers it from a callback queued once the form appears. It
 * then checks what the form displayed and what it handed back.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MapViewer;
using MapViewer.Forms;
using Xunit;

public class DialogTests
{
	// D.Init may have run in another test: each window must load the localization itself
	internal static void UnloadLocalization()
	{
		typeof(D).GetField("rs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
	}

	private static DialogResult ShowAndAnswer(Form form, System.Action<Form> answer)
	{
		// BeginInvoke queues the answer on the loop that ShowDialog runs, so it executes while the
		// form is visible; clicking a button with a DialogResult then closes the form and lets
		// ShowDialog return.
		form.Shown += (s, e) => form.BeginInvoke(new MethodInvoker(() => answer(form)));
		return form.ShowDialog();
	}

	private static void Click(Form form, DialogResult result)
	{
		// Single fails the test unless exactly one button has that result.
		form.Controls.OfType<Button>().Single(b => b.DialogResult == result).PerformClick();
	}

	[Fact]
	public void RouteVertexFormShowsTheVertexAndHandsBackTheEdit()
	{
		UnloadLocalization();
		string shownName = null;
		bool shownKeyPoint = false;
		var form = new RouteVertexForm { VertexName = "Gate", IsKeyPoint = true };

		var result = ShowAndAnswer(form, f =>
		{
			// The starting values are captured before editing, so the test checks both what the
			// form showed and what it returns.
			shownName = f.Controls.OfType<TextBox>().Single().Text;
			shownKeyPoint = f.Controls.OfType<CheckBox>().Single().Checked;
			f.Controls.OfType<TextBox>().Single().Text = "North gate";
			f.Controls.OfType<CheckBox>().Single().Checked = false;
			Click(f, DialogResult.OK);
		});

		// The title proves that the form loaded the localization itself after the unload at the
		// start.
		Assert.Equal("Route point", form.Text);
		Assert.Equal("Gate", shownName);
		Assert.True(shownKeyPoint);
		Assert.Equal(DialogResult.OK, result);
		Assert.Equal("North gate", form.VertexName);
		Assert.False(form.IsKeyPoint);
	}

	[Fact]
	public void FormSearchGivesTheTypedTextOnlyOnOk()
	{
		// Each pass uses a fresh form and a fresh unload, so OK and Cancel are checked
		// independently.
		foreach (var button in new[] { DialogResult.OK, DialogResult.Cancel })
		{
			UnloadLocalization();
			var form = new FormSearch(null);
			form.InitializeComponent();
			Assert.Equal("Find", form.Text);
			ShowAndAnswer(form, f =>
			{
				f.Controls.OfType<TextBox>().Single().Text = "Bank";
				Click(f, button);
			});
			// After Cancel the typed text must not come out: SearchString stays empty.
			Assert.Equal(button == DialogResult.OK ? "Bank" : "", form.SearchString);
		}
	}
}
