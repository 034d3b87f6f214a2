using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using PalroSelector.Properties;

namespace PalroSelector
{
	/// <summary>
	/// The selector dialog: lists the robots the search finds, takes the user's choice and runs the
	/// connection (authorisation and launch) through its parent PalroSelector. The search and
	/// start-up threads call its members too, so each posts its work to the dialog's thread and
	/// none of them throws once the dialog has closed.
	/// </summary>
	class SelectorForm : Form
	{
		private PalroSelector parent;
		// The rows as they are added; the search thread looks them up before the dialog's thread
		// has put them in the list.
		private List<SelectorListViewItem> rows = new List<SelectorListViewItem>();
		private Bitmap[] statusIcons = { Resources.status0, Resources.status1, Resources.status2, Resources.status3 };
		private LastSelectType defaultType;
		private string defaultValue;
		private bool directLaunch;
		private string selectedPalro;
		private IPEndPoint selectedEP;
		private PalroEntry palroInfo;

		private PictureBox statusPicture;
		private PictureBox descriptionPicture;
		private Label descriptionLine1;
		private Label descriptionLine2;
		private Label descriptionLine3;
		private ListView palroListView;
		private ImageList listIcons;
		private Label addressLabel;
		private TextBox addressTextBox;
		private Button usbButton;
		private Button reSearchButton;
		private Button okButton;
		private Button cancelButton;

		public SelectorForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			statusPicture = new PictureBox { Name = "statusPicture", Location = new Point(12, 12), Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom };
			descriptionPicture = new PictureBox { Name = "descriptionPicture", Location = new Point(72, 12), Size = new Size(16, 16), SizeMode = PictureBoxSizeMode.Zoom };
			descriptionLine1 = new Label { Name = "descriptionLine1", Location = new Point(92, 12), Size = new Size(380, 18) };
			descriptionLine2 = new Label { Name = "descriptionLine2", Location = new Point(92, 32), Size = new Size(380, 18) };
			descriptionLine3 = new Label { Name = "descriptionLine3", Location = new Point(92, 52), Size = new Size(380, 18) };
			listIcons = new ImageList { ImageSize = new Size(16, 16) };
			listIcons.Images.Add(Resources.palroIcon);
			listIcons.Images.Add(Resources.palroIcon);
			palroListView = new ListView { Name = "palroListView", Location = new Point(12, 80), Size = new Size(460, 180), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, SmallImageList = listIcons };
			palroListView.Columns.Add("名前", 130);
			palroListView.Columns.Add("ホスト名", 110);
			palroListView.Columns.Add("IPアドレス", 110);
			palroListView.Columns.Add("シリアル番号", 100);
			addressLabel = new Label { Name = "addressLabel", Text = "IPアドレス", Location = new Point(12, 275), Size = new Size(80, 18) };
			addressTextBox = new TextBox { Name = "addressTextBox", Location = new Point(96, 272), Size = new Size(160, 22) };
			usbButton = new Button { Name = "usbButton", Text = "USBメモリーで設定する", Location = new Point(12, 310), Size = new Size(160, 28), Enabled = false };
			reSearchButton = new Button { Name = "reSearchButton", Text = "再検索", Location = new Point(212, 310), Size = new Size(80, 28), Enabled = false };
			okButton = new Button { Name = "okButton", Text = "OK", Location = new Point(302, 310), Size = new Size(80, 28), Enabled = false };
			cancelButton = new Button { Name = "cancelButton", Text = "キャンセル", Location = new Point(392, 310), Size = new Size(80, 28), Enabled = false };
			usbButton.Click += usbButton_Click;
			reSearchButton.Click += reSearchButton_Click;
			okButton.Click += okButton_Click;
			cancelButton.Click += cancelButton_Click;

			Text = "PALRO";
			ClientSize = new Size(484, 350);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			Controls.AddRange(new Control[] { statusPicture, descriptionPicture, descriptionLine1, descriptionLine2, descriptionLine3, palroListView, addressLabel, addressTextBox, usbButton, reSearchButton, okButton, cancelButton });
		}

		/// <summary>
		/// Runs the action on the dialog's thread: at once when called there or before the dialog
		/// has a window, else queued without waiting.
		/// </summary>
		private void Post(MethodInvoker action)
		{
			if (!InvokeRequired)
			{
				action();
				return;
			}
			try
			{
				BeginInvoke(action);
			}
			catch (InvalidOperationException)
			{
				// The dialog has closed.
			}
		}

		/// <summary>
		/// Starts a new choice for the parent's ShowSelector: no robot chosen and an empty list.
		/// </summary>
		public void SetParent(PalroSelector palroSelector)
		{
			parent = palroSelector;
			selectedPalro = null;
			selectedEP = null;
			palroInfo = new PalroEntry();
			ClearList();
		}

		/// <summary>
		/// Empties the list for a new search; the buttons wait for its first robot.
		/// </summary>
		private void ClearList()
		{
			rows.Clear();
			palroListView.Items.Clear();
			EnableButtons(false);
		}

		public void SetDescription(string line1, string line2, string line3, Bitmap picture)
		{
			Post(() =>
			{
				descriptionLine1.Text = line1;
				descriptionLine2.Text = line2;
				descriptionLine3.Text = line3;
				descriptionPicture.Image = picture;
			});
		}

		/// <summary>
		/// 0: searching, 1: choose, 2: connecting, 3: ready.
		/// </summary>
		public void SetIcon(int state)
		{
			Post(() => statusPicture.Image = statusIcons[state]);
		}

		public void SetListIcon(Bitmap icon)
		{
			Post(() => listIcons.Images[0] = icon);
		}

		public void SetLastIcon(Bitmap icon)
		{
			Post(() => listIcons.Images[1] = icon);
		}

		public void SetDefaultPalro(LastSelectType type, string value)
		{
			defaultType = type;
			defaultValue = value;
		}

		private bool IsDefault(SelectorListViewItem row)
		{
			return row.hostIP != null && defaultValue != null && row.SubItems[(int)defaultType].Text == defaultValue;
		}

		public void EnableOKBtn()
		{
			Post(() => okButton.Enabled = true);
		}

		public void EnableCancelBtn()
		{
			Post(() => cancelButton.Enabled = true);
		}

		public void EnableReSearchBtn()
		{
			Post(() => reSearchButton.Enabled = true);
		}

		public void EnableUsbBtn()
		{
			Post(() => usbButton.Enabled = true);
		}

		private void EnableButtons(bool enabled)
		{
			okButton.Enabled = cancelButton.Enabled = reSearchButton.Enabled = usbButton.Enabled = enabled;
		}

		/// <summary>
		/// Adds a row for each entry; the entries are copied at once, as the caller empties the list
		/// right after.
		/// </summary>
		public void AddPalroList(ArrayList list)
		{
			foreach (PalroEntry entry in list)
			{
				SelectorListViewItem row = new SelectorListViewItem();
				row.Text = entry.strPalroName;
				row.SubItems.Add(entry.strHostname);
				row.SubItems.Add(entry.strIP);
				row.SubItems.Add(entry.strSerialNo);
				row.hostIP = entry.selectedEP;
				row.isRestriction = entry.isRestriction;
				row.ImageIndex = IsDefault(row) ? 1 : 0;
				rows.Add(row);
				Post(() => palroListView.Items.Add(row));
			}
		}

		/// <summary>
		/// Selects the last robot, else the first row, and tells the user what the search found.
		/// </summary>
		public void CheckPalroList()
		{
			Post(() =>
			{
				if (directLaunch)
				{
					return;
				}
				bool found = false;
				foreach (SelectorListViewItem row in palroListView.Items)
				{
					found |= row.hostIP != null;
					if (row.Index == 0 || IsDefault(row))
					{
						row.Selected = true;
					}
				}
				if (parent.m_bAddressAlreadyInUse)
				{
					SetDescription(parent.notice_addr_use_01, parent.notice_addr_use_02, parent.notice_addr_use_03, null);
				}
				else if (found)
				{
					SetDescription(parent.notice_find_01, parent.notice_find_02, parent.notice_find_03, null);
				}
				else
				{
					SetDescription(parent.notice_tout_01, parent.notice_tout_02, parent.notice_tout_03, null);
				}
				SetIcon(1);
			});
		}

		/// <summary>
		/// Returns the index of the row with this serial number, or -1. In the direct-launch style
		/// the row is selected and its connection started.
		/// </summary>
		public int SearchForListView(string serialNo, ref int idx)
		{
			idx = rows.FindIndex(item => item.SubItems[3].Text == serialNo);
			if (idx != -1 && directLaunch)
			{
				SelectorListViewItem row = rows[idx];
				Post(() =>
				{
					row.Selected = true;
					// Not after the user has cancelled.
					if (Visible)
					{
						Connect(row);
					}
				});
			}
			return idx;
		}

		/// <summary>
		/// Shows no list: the robot named by its serial number is connected as soon as it is found.
		/// </summary>
		public void SetFormStyleDirectLaunch()
		{
			directLaunch = true;
			Post(() => palroListView.Visible = addressLabel.Visible = addressTextBox.Visible = usbButton.Visible = reSearchButton.Visible = okButton.Visible = false);
		}

		/// <summary>
		/// A connection has failed: the buttons work again, Cancel alone in the direct-launch style.
		/// </summary>
		public void SetFormStyleDirectLaunchEndFailure()
		{
			Post(() => EnableButtons(true));
		}

		public void SetErrorStatus()
		{
			selectedPalro = null;
		}

		public void FormClose()
		{
			Post(() =>
			{
				if (Visible)
				{
					Close();
				}
			});
		}

		public string GetSelectedPalro()
		{
			return selectedPalro;
		}

		public IPEndPoint GetEndPoint()
		{
			return selectedEP;
		}

		public PalroEntry GetPalroInfo()
		{
			return palroInfo;
		}

		/// <summary>
		/// Authorises the robot when it is not yet and launches the host's application on it; a
		/// refusal leaves its notice and the dialog open.
		/// </summary>
		private void Connect(SelectorListViewItem row)
		{
			EnableButtons(false);
			parent.SearchCancel();
			string ip = row.SubItems[2].Text;
			IPEndPoint ep = row.hostIP;
			if (ep == null)
			{
				// "その他...": the typed address, reached from any local address.
				ip = addressTextBox.Text.Trim();
				if (!Answers(ip))
				{
					SetDescription(parent.notice_err_ping_01, parent.notice_err_ping_02, parent.notice_err_ping_03, null);
					SetFormStyleDirectLaunchEndFailure();
					return;
				}
				ep = new IPEndPoint(IPAddress.Any, parent.palroPort);
			}
			palroInfo.strPalroName = row.Text;
			palroInfo.strHostname = row.SubItems[1].Text;
			palroInfo.strIP = ip;
			palroInfo.strSerialNo = row.SubItems[3].Text;
			palroInfo.selectedEP = ep;
			palroInfo.isRestriction = row.isRestriction;
			parent.palroFastInfo = palroInfo;
			selectedPalro = ip;
			selectedEP = ep;

			string serialNo = palroInfo.strSerialNo;
			int auth = parent.CheckAuth(ep, ip, serialNo);
			if (auth == -1 || auth == 3)
			{
				return;
			}
			bool authorisedHere = false;
			if (auth == 0)
			{
				int request = parent.RequestAuth(ep, ip, serialNo, Environment.MachineName);
				if (request == 2)
				{
					SetDescription(parent.notice_busy_01, parent.notice_busy_02, parent.notice_busy_03, null);
					SetFormStyleDirectLaunchEndFailure();
				}
				if (request == -1 || request == 2)
				{
					return;
				}
				authorisedHere = request == 0;
			}
			switch (parent.LaunchPalroApplication(ep, ip, serialNo))
			{
				case 2:
					parent.AppWakeupReady(ep, ip);
					break;
				case 1:
					FormClose();
					break;
				case -1:
					if (authorisedHere)
					{
						parent.CancelAuth(ep, ip, serialNo);
					}
					break;
			}
		}

		private static bool Answers(string address)
		{
			IPAddress ipAddress;
			if (!IPAddress.TryParse(address, out ipAddress))
			{
				return false;
			}
			try
			{
				using (Ping ping = new Ping())
				{
					return ping.Send(ipAddress, 1000).Status == IPStatus.Success;
				}
			}
			catch (PingException)
			{
				return false;
			}
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			if (palroListView.SelectedItems.Count > 0)
			{
				Connect((SelectorListViewItem)palroListView.SelectedItems[0]);
			}
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			parent.SearchStop();
			SetErrorStatus();
			Close();
		}

		private void reSearchButton_Click(object sender, EventArgs e)
		{
			ClearList();
			SetDescription("", "", "", null);
			SetIcon(0);
			parent.SearchPalro();
		}

		private void usbButton_Click(object sender, EventArgs e)
		{
			parent.ConnectUsbReady();
		}
	}
}
