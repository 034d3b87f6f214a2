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

		/// <summary>
		/// The search has ended: "その他..." is the last row.
		/// </summary>
		static bool Searched(SelectorForm form)
		{
			ListView list = List(form);
			return list.Items.Count > 0 && list.Items[list.Items.Count - 1].Text == "その他...";
		}

		const string RobotA = "127.0.0.2,host-a,robot-a,SN0001,GROWN";
		const string RobotB = "127.0.0.3,host-b,robot-b,SN0002,LIMITED";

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
	
		[Fact]
		public void ListsEachRobotOnceAndReturnsThePickedOne()
		{
			using (new StandIn(RobotA, RobotB))
			{
				PalroSelector selector = NewSelector();
				SelectorListViewItem[] rows = null;
				string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"), form =>
				{
					if (!Searched(form))
					{
						return false;
					}
					rows = List(form).Items.Cast<SelectorListViewItem>().ToArray();
					List(form).Items[1].Selected = true;
					return Click(form, "okButton");
				});
				Assert.Equal(new[] { "robot-a", "robot-b", "その他..." }, rows.Select(row => row.Text));
				Assert.Equal(new[] { false, true, false }, rows.Select(row => row.isRestriction));
				Assert.Equal("127.0.0.3", selected);
				Assert.Equal("robot-b", selector.GetPalroName());
				Assert.Equal("SN0002", selector.GetSerialNum());
				Assert.Equal("host-b", selector.GetHostName());
				Assert.True(selector.IsRestriction());
			}
		}

		[Fact]
		public void AuthorisesLaunchesAndAnswersTheStartedApplication()
		{
			using (StandIn robot = new StandIn("--checkauth NOTAUTHED --appport 50080", RobotA))
			{
				PalroSelector selector = NewSelector();
				selector.SetApplicationPort(50080);
				string nameInCallback = null;
				bool openInCallback = false;
				selector.SetCallback(() =>
				{
					nameInCallback = selector.GetFastPalroName();
					openInCallback = openInCallback || Application.OpenForms.OfType<SelectorForm>().Any(form => form.Visible);
				});
				string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"), form => Searched(form) && Click(form, "okButton"));
				Assert.Contains("got \"REQ REQUESTAUTH ", robot.Output);
				Assert.Equal("robot-a", nameInCallback);
				Assert.True(openInCallback);
				Assert.Equal("127.0.0.2", selected);
				// Start-up 4.0: the started application's request is answered on its port.
				Assert.True(robot.WaitFor("127.0.0.2:50080 got \"ACK READY CTRP\""));
			}
		}
	}
}
