/*
 * Drives the selector dialog end to end against robots that answer UDP on 127.0.0.x addresses.
 * Each test opens ShowSelector through Drive, whose timer steps read and click the dialog's
 * controls by name. The test then checks the returned address and the selector's getters. StandIn
 * takes answer options and robots written as address,host,name,serial and a last field, and its
 * Output records what the robots got. Tests run one at a time because they bind the same fixed UDP
 * ports and search Application.OpenForms.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Processes;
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
			// Read and advanced only inside Tick, which runs on the dialog's thread, so it needs
			// no locking.
			int step = 0;
			// One deadline covers the whole job, the search included.
			DateTime deadline = DateTime.Now.AddSeconds(60);
			using (Timer timer = new Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
					// Only a visible dialog counts, so a tick before the dialog is shown, or after
					// it has closed, does nothing.
					SelectorForm form = Application.OpenForms.OfType<SelectorForm>().FirstOrDefault(open => open.Visible);
					// A step that returns false is tried again on the next tick; once every step
					// has run, ticks only watch the deadline, so a dialog the last step leaves
					// open is closed at 60 seconds.
					if (form != null && step < steps.Length && steps[step](form))
					{
						step++;
					}
					else if (form != null && DateTime.Now > deadline)
					{
						form.Close();
					}
				};
				timer.Start();
				// Blocks until the dialog closes, and the timer's ticks are handled while it
				// waits.
				string selected = show();
				// Fails when the dialog closed, by itself or at the deadline, before every step
				// had run.
				Assert.Equal(steps.Length, step);
				return selected;
			}
		}

		static ListView List(SelectorForm form)
		{
			// Controls are found by the Name given in SelectorForm.InitializeComponent, so
			// renaming one there breaks these lookups.
			return (ListView)form.Controls["palroListView"];
		}

		static string Line1(SelectorForm form)
		{
			return form.Controls["descriptionLine1"].Text;
		}

		/// <summary>
		/// Clicks the button once the timer's tick is over, as the click may wait in a dialog.
		/// </summary>
		static bool Click(SelectorForm form, string button)
		{
			form.BeginInvoke((MethodInvoker)((Button)form.Controls[button]).PerformClick);
			// Returns true so a step can chain it after its checks with &&.
			return true;
		}

		static bool Select(SelectorForm form, int row)
		{
			// Only selects the row; Connect runs when OK is clicked, on SelectedItems[0].
			List(form).Items[row].Selected = true;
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

		/// <summary>
		/// Each robot answers on its own loopback address; the tests expect robot-b, whose last
		/// field is LIMITED, to be the restricted one.
		/// </summary>
		const string RobotA = "127.0.0.2,host-a,robot-a,SN0001,GROWN";
		const string RobotB = "127.0.0.3,host-b,robot-b,SN0002,LIMITED";

		static PalroSelector NewSelector()
		{
			// The broadcast stays on loopback, where the robots listen.
			PalroSelector selector = new PalroSelector { broadcastAddr = "127.255.255.255" };
			selector.SetApplicationPort(50080);
			return selector;
		}

		[Fact]
		public void NothingAnsweringLeavesTheOtherRowAndTheNotFoundNotice()
		{
			PalroSelector selector = NewSelector();
			// With no robot answering, only "その他..." is listed, and its endpoint is null, so
			// CheckPalroList finds nothing and shows the not-found notice.
			string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"),
				form => Line1(form) == selector.notice_tout_01 && List(form).Items.Count == 1 && List(form).Items[0].Text == "その他..." && Click(form, "cancelButton"));
			// A cancelled dialog is expected to return an empty string, not null.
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
					// Copied inside the step, while the dialog and its rows still exist.
					rows = List(form).Items.Cast<SelectorListViewItem>().ToArray();
					// Row 1 is expected to be robot-b, the second robot given.
					return Select(form, 1) && Click(form, "okButton");
				});
				Assert.Equal(new[] { "robot-a", "robot-b", "その他..." }, rows.Select(row => row.Text));
				Assert.Equal(new[] { false, true, false }, rows.Select(row => row.isRestriction));
				// The returned value is the chosen row's IP address column.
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
			// NOTAUTHED is neither AUTHED nor AUTHCANCEL, so the robot is expected to be asked to
			// authorise, as the REQUESTAUTH check below shows.
			using (StandIn robot = new StandIn("--checkauth NOTAUTHED", RobotA))
			{
				PalroSelector selector = NewSelector();
				string nameInCallback = null;
				bool openInCallback = false;
				selector.SetCallback(() =>
				{
					nameInCallback = selector.GetFastPalroName();
					// Stays true once seen, even if the callback runs again after the dialog has
					// closed.
					openInCallback = openInCallback || Application.OpenForms.OfType<SelectorForm>().Any(form => form.Visible);
				});
				// No Select step is needed, because CheckPalroList has already selected row 0,
				// robot-a.
				string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"), form => Searched(form) && Click(form, "okButton"));
				Assert.Contains("got \"REQ REQUESTAUTH ", robot.Output);
				Assert.Equal("robot-a", nameInCallback);
				Assert.True(openInCallback);
				Assert.Equal("127.0.0.2", selected);
				// Start-up 4.0: the started application's request is answered on its port.
				Assert.True(robot.WaitFor("127.0.0.2:50080 got \"ACK READY CTRP\""));
			}
			// Five seconds after the application's last request, the start-up listener lets go of
			// the reply port.
			System.Threading.Thread.Sleep(7000);
			// The robots send their answers to port 50071, and nothing may still hold it once
			// start-up has finished.
			Assert.Empty(ProcessPortHelper.GetCurrentProcessPort(50071));
		}
	
		[Theory]
		[InlineData("--launch VERSION", "olds")]
		[InlineData("--launch BUSY", "busy")]
		[InlineData("--checkauth AUTHCANCEL", "busy")]
		[InlineData("--launch SILENT", "tout")]
		public void RefusedOrUnansweredLaunchShowsItsNoticeAndKeepsTheDialogOpen(string answer, string notice)
		{
			// Each case gives the robots one answer option and the notice text its first line
			// should show.
			using (StandIn robot = new StandIn(answer, RobotA))
			{
				PalroSelector selector = NewSelector();
				// Short distinct texts replace the notices, so the first line shows which notice
				// is up.
				selector.notice_olds_01 = "olds";
				selector.notice_busy_01 = "busy";
				selector.notice_tout_01 = "tout";
				bool called = false;
				selector.SetCallback(() => called = true);
				// The second step waits for the notice and for OK to be enabled again, since a
				// failed connection re-enables the buttons.
				string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"),
					form => Searched(form) && Click(form, "okButton"),
					form => Line1(form) == notice && form.Controls["okButton"].Enabled && Click(form, "cancelButton"));
				Assert.Equal("", selected);
				// The callback must not run for a refused or unanswered launch.
				Assert.False(called);
				if (answer == "--launch SILENT")
				{
					// Five tries, then the not-found notice.
					Assert.Equal(5, robot.Output.Split(new[] { "got \"LAUNCH\"" }, StringSplitOptions.None).Length - 1);
				}
			}
		}

		[Fact]
		public void CancelAuthIsAnsweredOrTimesOutWithTheNotFoundNotice()
		{
			PalroSelector selector = NewSelector();
			IPEndPoint local = new IPEndPoint(IPAddress.Loopback, selector.palroPort);
			using (new StandIn(RobotA))
			{
				// With the robot answering, CancelAuth is expected to return 0; once it is gone,
				// -1.
				Assert.Equal(0, selector.CancelAuth(local, "127.0.0.2", "SN0001"));
			}
			Assert.Equal(-1, selector.CancelAuth(local, "127.0.0.2", "SN0001"));
			// Reads the private mainForm field by name. Its window was never shown, so Post ran
			// SetDescription at once and the text is already set.
			SelectorForm form = (SelectorForm)typeof(PalroSelector).GetField("mainForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(selector);
			Assert.Equal(selector.notice_tout_01, Line1(form));
		}

		[Fact]
		public void DirectLaunchConnectsTheNamedRobotWithoutAList()
		{
			using (new StandIn(RobotA, RobotB))
			{
				PalroSelector unanswered = NewSelector();
				// SN0009 matches no robot, so the lost notice is expected and the dialog stays
				// open for Cancel.
				string selected = Drive(() => unanswered.ShowSelector(null, "LAUNCH", false, "SN0009"),
					form => Line1(form) == unanswered.notice_lost_01 && Click(form, "cancelButton"));
				Assert.Equal("", selected);

				PalroSelector selector = NewSelector();
				selector.SetDialogTitle("title");
				selector.SetReadyMsg("ready");
				bool listShown = true;
				string shown = null;
				// The step returns true on its first tick, so the dialog has to close itself after
				// connecting robot-b, or the deadline ends it.
				selected = Drive(() => selector.ShowSelector(null, "LAUNCH", false, "SN0002"), form =>
				{
					listShown = List(form).Visible;
					// The title and first line as the dialog first shows them, set by
					// SetDialogTitle and SetReadyMsg.
					shown = form.Text + " " + Line1(form);
					return true;
				});
				Assert.False(listShown);
				Assert.Equal("title ready", shown);
				Assert.Equal("127.0.0.3", selected);
			}
		}

		[Fact]
		public void LastRobotIsPreselectedMarkedAndReturnedWithoutLaunch()
		{
			using (StandIn robots = new StandIn(RobotA, RobotB))
			{
				PalroSelector selector = NewSelector();
				// A red icon, so one pixel tells the default row's mark from the ordinary list
				// icon.
				Bitmap last = new Bitmap(16, 16);
				using (Graphics graphics = Graphics.FromImage(last))
				{
					graphics.Clear(Color.Red);
				}
				selector.SetLastIcon(last);
				selector.SetDefaultPalro(LastSelectType.SerialNo, "SN0002");
				string chosen = null;
				Color mark = Color.Empty;
				string selected = Drive(() => selector.ShowSelector(null, "LAUNCH", true), form =>
				{
					if (!Searched(form))
					{
						return false;
					}
					// CheckPalroList selects row 0 and then the default row; with MultiSelect off,
					// the later one, robot-b, stays selected.
					ListViewItem row = List(form).SelectedItems[0];
					chosen = row.Text;
					// IsDefault gave the row ImageIndex 1, the slot SetLastIcon fills.
					mark = ((Bitmap)List(form).SmallImageList.Images[row.ImageIndex]).GetPixel(8, 8);
					return Click(form, "okButton");
				});
				Assert.Equal("robot-b", chosen);
				// Compared as ARGB, because Color equality also compares names and GetPixel
				// returns an unnamed colour.
				Assert.Equal(Color.Red.ToArgb(), mark.ToArgb());
				Assert.Equal("127.0.0.3", selected);
				// With the third ShowSelector argument true, OK returns the robot without any
				// authorisation or launch request.
				Assert.DoesNotContain("CHECKAUTH", robots.Output);
				Assert.DoesNotContain("REQUESTAUTH", robots.Output);
				Assert.DoesNotContain("LAUNCH", robots.Output);
			}
		}

		[Fact]
		public void OtherAddressIsPingedThenConnected()
		{
			using (new StandIn(RobotA))
			{
				PalroSelector selector = NewSelector();
				Func<SelectorForm, string, bool> other = (form, address) =>
				{
					// The address is typed before the last row, "その他...", is selected and OK is
					// clicked.
					form.Controls["addressTextBox"].Text = address;
					return Select(form, List(form).Items.Count - 1) && Click(form, "okButton");
				};
				string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"),
					form => Searched(form) && other(form, ""),
					form => Line1(form) == selector.notice_err_ping_01 && other(form, "127.0.0.2"));
				Assert.Equal("127.0.0.2", selected);
			}
		}

		[Fact]
		public void ReSearchRefillsTheListAndCancelStopsTheSearch()
		{
			using (new StandIn(RobotA))
			{
				PalroSelector selector = NewSelector();
				int emptied = -1;
				// Step two runs on the tick after the click and expects the list that ClearList
				// emptied. Step three cancels while robot-a is listed but "その他..." is not, so the
				// search is still running.
				string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"),
					form => Searched(form) && Click(form, "reSearchButton"),
					form => (emptied = List(form).Items.Count) >= 0,
					form => List(form).Items.Count == 1 && List(form).Items[0].Text == "robot-a" && Click(form, "cancelButton"));
				Assert.Equal(0, emptied);
				Assert.Equal("", selected);

				int firstCount = -1;
				int ticks = 0;
				string[] rows = null;
				// The same selector again: the new dialog must start empty, and the cancelled
				// search must add no rows to it.
				selected = Drive(() => selector.ShowSelector(null, "LAUNCH"),
					form => (firstCount = List(form).Items.Count) >= 0,
					form =>
					{
						// Five seconds on, a search left running would have added its rows too.
						if (!Searched(form) || ++ticks < 50)
						{
							return false;
						}
						rows = List(form).Items.Cast<ListViewItem>().Select(row => row.Text).ToArray();
						return Click(form, "cancelButton");
					});
				Assert.Equal(0, firstCount);
				Assert.Equal(new[] { "robot-a", "その他..." }, rows);
				Assert.Equal("", selected);
			}
		}

		[Fact]
		public void UsbButtonRunsTheCallbackAndCloses()
		{
			PalroSelector selector = NewSelector();
			bool called = false;
			selector.SetCallback(() => called = true);
			bool noticeShown = false;
			// After the USB click a second visible window is expected; closing it lets the job go
			// on.
			string selected = Drive(() => selector.ShowSelector(null, "LAUNCH"),
				form => Searched(form) && Click(form, "usbButton"),
				form =>
				{
					Form notice = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form && open.Visible);
					noticeShown = notice != null;
					if (notice != null)
					{
						notice.Close();
					}
					return noticeShown;
				});
			Assert.True(noticeShown);
			// The dialog returns nothing, yet the callback ran and IsConnectUsb reports the USB
			// choice.
			Assert.True(called);
			Assert.Equal("", selected);
			Assert.True(selector.IsConnectUsb());
		}

		[Fact]
		public void PortHeldByAnotherSearcherStopsTheSearch()
		{
			PalroSelector selector = NewSelector();
			using (new StandIn("--hold"))
			{
				// Another process holds 50071 without address sharing, so the in-use notice is
				// expected.
				Drive(() => selector.ShowSelector(null, "LAUNCH"),
					form => Searched(form) && Line1(form) == selector.notice_addr_use_01 && Click(form, "cancelButton"));
			}
			using (UdpClient held = new UdpClient())
			using (new UdpClient(50070))
			{
				// The ports are held here without sharing, 50070 as well, in this test's own
				// process; the search is expected to end with the not-found notice, not the in-use
				// one.
				held.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
				held.Client.Bind(new IPEndPoint(IPAddress.Any, 50071));
				Drive(() => selector.ShowSelector(null, "LAUNCH"),
					form => Searched(form) && Line1(form) == selector.notice_tout_01 && Click(form, "cancelButton"));
			}
		}
	}
}
