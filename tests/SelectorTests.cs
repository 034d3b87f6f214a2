using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PalroSelector.Tests
{
	public class SelectorTests
	{
		/// <summary>
		/// Shows the dialog and drives it from a timer on the dialog's own thread: on each tick the
		/// current step runs, and the next one follows once it returns true. Past the deadline the
		/// dialog is closed, so a broken job fails instead of hanging.
		/// </summary>
		static string Drive(Func<string> show, params Func<SelectorForm, bool>[] steps)
		{
			int step = 0;
			bool busy = false;
			DateTime deadline = DateTime.Now.AddSeconds(60);
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
					SelectorForm form = Application.OpenForms.OfType<SelectorForm>().FirstOrDefault();
					if (busy || form == null)
					{
						return;
					}
					busy = true;
					if (step < steps.Length && steps[step](form))
					{
						step++;
					}
					else if (DateTime.Now > deadline)
					{
						form.Close();
					}
					busy = false;
				};
				timer.Start();
				string selected = show();
				Assert.Equal(steps.Length, step);
				return selected;
			}
		}

		static ListView List(SelectorForm form)
		{
			return (ListView)form.Controls["palroListView"];
		}

		static string Line1(SelectorForm form)
		{
			return form.Controls["descriptionLine1"].Text;
		}

		static bool Click(SelectorForm form, string button)
		{
			((Button)form.Controls[button]).PerformClick();
			return true;
		}

		static PalroSelector NewSelector()
		{
			return new PalroSelector { broadcastAddr = "127.255.255.255" };
		}

		[Fact]
		public void NothingAnsweringLeavesTheOtherRowAndTheNotFoundNotice()
		{
			PalroSelector selector = NewSelector();
			string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"),
				form => Line1(form) == selector.notice_tout_01 && List(form).Items.Count == 1 && List(form).Items[0].Text == "その他..." && Click(form, "cancelButton"));
			Assert.Equal("", selected);
		}
	}
}
