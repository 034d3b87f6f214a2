/*
 * Finds devices on the local network by UDP broadcast, lists them in a modal selection form, then
 * talks to the chosen device over UDP to check or request authorization and launch an application.
 * ShowSelector starts a background search thread that broadcasts from each address of each usable
 * interface and feeds replies, de-duplicated by serial, to the form; after the dialog closes the
 * chosen entry is copied back for the Get* accessors. The auth and launch methods send from the
 * discovered local endpoint, read replies on the fixed selectorPort, retry on timeouts and write
 * failure notices to the form. Every listener here opens that same port.
 */
using Processes;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PalroSelector.Properties;

namespace PalroSelector
{
	/// <summary>
	/// One discovered device as parsed from a discovery reply; selectedEP holds the local address
	/// and palroPort the broadcast left from, not the device's address. Clear resets the strings
	/// and flag but leaves selectedEP unchanged.
	/// </summary>
	public struct PalroEntry
	{
		public string strPalroName;
		public string strHostname;
		public string strIP;
		public string strSerialNo;
		public IPEndPoint selectedEP;
		public bool isRestriction;

		public void Clear() {
			strPalroName = "";
			strHostname = "";
			strIP = "";
			strSerialNo = "";
			isRestriction = false;
		}
	};

	public class PalroSelector
	{
		/// <summary>
		/// Display name of the extra entry appended after any search that was not cancelled; its
		/// serial, host, IP and endpoint are empty.
		/// </summary>
		private static string OTHER_PALRO = "その他...";

		public delegate void CallbackMethod();

		/// <summary>
		/// Milliseconds each discovery receive waits; a gap this long with no reply ends listening
		/// on the current address.
		/// </summary>
		private int broadcastTimeout = 3000;
		/// <summary>
		/// Requests go to palroPort on the device; replies come back to selectorPort on this
		/// machine, which every exchange in the class binds.
		/// </summary>
		public    int palroPort = 50070;
		private int selectorPort = 50071;
		public    string broadcastAddr = "255.255.255.255";
		/// <summary>
		/// Discovery request; a valid reply reads "ACK HOSTNAME2 host name serial" with an optional
		/// sixth status word, see ParsePalroData.
		/// </summary>
		private string broadcastMsg = "REQ HOSTNAME2";
		private string checkauthMsg = "REQ CHECKAUTH";
		/// <summary>
		/// The trailing space separates the authorization code, which RequestAuth appends directly.
		/// </summary>
		private string authMsg = "REQ REQUESTAUTH ";
		private string cancelauthMsg = "REQ CANCELAUTH";

		/// <summary>
		/// The notice_* fields come in triplets, one per outcome named by the suffix, passed as the
		/// three description lines to the form's SetDescription; they are public so callers can
		/// replace the text.
		/// </summary>
		public string notice_find_01 = "接続するPALROを選んでください。";
		public string notice_find_02 = "";
		public string notice_find_03 = "";
		public string notice_tout_01 = "PALROが見つかりませんでした。";
		public string notice_tout_02 = "ネットワークの状態を確認してください。";
		public string notice_tout_03 = "";
		public string notice_busy_01 = "PALROが忙しいようなので実行できません。";
		public string notice_busy_02 = "しばらくしてからもう一度実行してください。";
		public string notice_busy_03 = "";
		public string notice_lost_01 = "PALROが見つからないため実行できません。";
		public string notice_lost_02 = "ネットワークの状態を確認し、";
		public string notice_lost_03 = "もう一度実行してください。";
		public string notice_olds_01 = "PALROに接続できません。";
		public string notice_olds_02 = "新しいバージョンにアップデートしてください。";
		public string notice_olds_03 = "";
		public string notice_addr_use_01 = "PALROガジェットで、PALROを探しています。";
		public string notice_addr_use_02 = "しばらくしてからもう一度実行してください。";
		public string notice_addr_use_03 = "";
		public string notice_err_ping_01 = "PALROが見つかりません。";
		public string notice_err_ping_02 = "PALROのIPアドレスを確認してください。";
		public string notice_err_ping_03 = "";
		/// <summary>
		/// Interfaces whose lowercased description contains this text are skipped by the search.
		/// </summary>
		private string niDescript = "virtual";

		private IPEndPoint usedNetEP;
		/// <summary>
		/// Waiting text set through SetReadyMsg; shown by the preset ShowSelector and while
		/// LaunchPalroApplication waits for a reply.
		/// </summary>
		private string readyMsg;
		private Thread palroSearch;
		private Thread launchResultRecv;
		private SelectorForm mainForm;
		private Bitmap listIcon;
		private Bitmap lastIcon;
		private int appPort;
		private string launcherCmd;
		/// <summary>
		/// Set by SetDefaultPalro; with noLauncher set, a serial equal to this makes the auth and
		/// launch methods return 1 without sending anything.
		/// </summary>
		private string palroSerial;
		/// <summary>
		/// Filled from the form when the dialog closes and read by the Get* accessors; the search
		/// thread also writes the extra entry through it.
		/// </summary>
		private PalroEntry palroInfo;
		public PalroEntry palroFastInfo;
		public string serialNoPreset;
		public bool bIsPreset;
		/// <summary>
		/// Set by SearchCancel or SearchStop and polled by the search thread between receives; each
		/// new search resets it to false.
		/// </summary>
		private bool loopCancel;
		/// <summary>
		/// Ends the SendLaunchResult loop; only the finalizer sets it.
		/// </summary>
		private bool selectorEnd;
		private bool noLauncher;
		/// <summary>
		/// Invoked on success paths (launch acknowledged, empty launcher command, ready message,
		/// USB choice) just before the form closes.
		/// </summary>
		public CallbackMethod indifunc;
		/// <summary>
		/// Every distinct device, by serial, found in the current search; palroListAddOnly is a
		/// one-item staging list that hands each new row to the form.
		/// </summary>
		public ArrayList palroList;
		public ArrayList palroListAddOnly;

		static System.Diagnostics.TraceSource tracelog = new System.Diagnostics.TraceSource("pplog");

		//2019.08.19 USBメモリー経由
		public bool m_bIsConnectUsb;
		/// <summary>
		/// Set by LoopInterface when another process holds selectorPort; SearchPalroTask then skips
		/// its second pass.
		/// </summary>
		public bool m_bAddressAlreadyInUse;

		/// <summary>
		/// The form is created once and reused by every ShowSelector call on this instance.
		/// </summary>
		public PalroSelector()
		{
            mainForm = new SelectorForm();
			indifunc = null;
			palroList = new ArrayList();
			palroListAddOnly = new ArrayList();

			// One file listener serves every selector.
			if (Debug.Listeners["LogFile"] == null)
			{
				// Naming the listener "LogFile" lets the check above find it on later
				// constructions, so the file is opened by one writer only.
				TextWriterTraceListener myWriter = new TextWriterTraceListener("c:\\garnero\\text.log", "LogFile");
				Debug.Listeners.Add(myWriter);
			}
			// Each Debug write is flushed to the file at once.
			Debug.AutoFlush = true;
		}

		/// <summary>
		/// Stops the SendLaunchResult loop and gives the launch-result thread up to 5 seconds to
		/// end before the trace is flushed.
		/// </summary>
		~PalroSelector()
		{
			selectorEnd = true;
			if (launchResultRecv != null)
			{
				launchResultRecv.Join(5000);
			}

			tracelog.Flush();
		}

		public void SetCallback(CallbackMethod func)
		{
			indifunc = func;
		}

		/// <summary>
		/// Same as the three-argument overload with noLauncher false.
		/// </summary>
		public string ShowSelector(Form appForm, string appLauncherCmd)
		{
			return ShowSelector( appForm, appLauncherCmd, false );
		}

		/// <summary>
		/// Preset flow: stores the serial to look for once the search ends, switches the form to
		/// its direct-launch style, starts the search, then blocks in the modal dialog. Afterwards
		/// the selection text, endpoint and entry are read back from the form; a null selection
		/// becomes "".
		/// </summary>
		public string ShowSelector(Form appForm, string appLauncherCmd, bool noLauncher, string serialNo)
		{
			string selected = "";

			serialNoPreset = serialNo;
			bIsPreset = true;

			this.noLauncher = noLauncher;
			if(bIsPreset){
				mainForm.SetFormStyleDirectLaunch();
			}
			// The search runs on its own thread and fills the list while the dialog below is open.
			SearchPalro();
			mainForm.SetParent(this);
			mainForm.SetDescription(readyMsg, "", "", null);
			mainForm.SetIcon(2);
			if (listIcon == null)
			{
				mainForm.SetListIcon(Resources.palroIcon);
			}
			else
			{
				mainForm.SetListIcon(listIcon);
			}

			
			launcherCmd = appLauncherCmd;
			// Blocks until the form closes, for example through FormClose on a success path or
			// ConnectUsbReady.
			mainForm.ShowDialog(appForm);	// Modal
			selected = mainForm.GetSelectedPalro();
			usedNetEP = mainForm.GetEndPoint();
			palroInfo = mainForm.GetPalroInfo();
			if (selected == null)
			{
				selected = "";
			}

			return selected;
		}

		/// <summary>
		/// Same sequence as the preset overload without a preset serial; bIsPreset keeps whatever
		/// value it already had.
		/// </summary>
		public string ShowSelector(Form appForm, string appLauncherCmd, bool noLauncher)
		{
			string selected = "";

			this.noLauncher = noLauncher;
			SearchPalro();
			mainForm.SetParent(this);
			mainForm.SetDescription("PALROを探しています。", "", "", null);
				mainForm.SetIcon(0);
			if (listIcon == null)
			{
				mainForm.SetListIcon(Resources.palroIcon);
			}
			else
			{
				mainForm.SetListIcon(listIcon);
			}

			launcherCmd = appLauncherCmd;
			mainForm.ShowDialog(appForm); // Modal
			selected = mainForm.GetSelectedPalro();
			usedNetEP = mainForm.GetEndPoint();
			palroInfo = mainForm.GetPalroInfo();
			if (selected == null)
			{
				selected = "";
			}

			return selected;
		}

		/// <summary>
		/// These accessors return the entry captured when the dialog closed; while it is open
		/// palroInfo may still hold the extra entry written by the search thread.
		/// </summary>
		public string GetSerialNum()
		{
			return palroInfo.strSerialNo;
		}

		public string GetHostName()
		{
			return palroInfo.strHostname;
		}

		public string GetPalroName()
		{
			return palroInfo.strPalroName;
		}

		public string GetIpAddress()
		{
			return palroInfo.strIP;
		}

		public bool IsRestriction()
		{
			return palroInfo.isRestriction;
		}

		/// <summary>
		/// These read palroFastInfo, which callers set through its public field.
		/// </summary>
		public string GetFastSerialNum()
		{
			return palroFastInfo.strSerialNo;
		}

		public string GetFastHostName()
		{
			return palroFastInfo.strHostname;
		}

		public string GetFastPalroName()
		{
			return palroFastInfo.strPalroName;
		}

		public string GetFastIpAddress()
		{
			return palroFastInfo.strIP;
		}

		public bool IsFastRestriction()
		{
			return palroFastInfo.isRestriction;
		}
		public void SetListIcon(Bitmap icon)
		{
			listIcon = icon;
		}

		/// <summary>
		/// The value is also kept as palroSerial, the serial compared by the noLauncher shortcut.
		/// </summary>
		public void SetDefaultPalro(LastSelectType type, string palroName)
		{
			palroSerial = palroName;
			mainForm.SetDefaultPalro(type, palroName);
		}

		public void SetLastIcon(Bitmap lastBitmap)
		{
			lastIcon = lastBitmap;
			mainForm.SetLastIcon(lastBitmap);
		}

		/// <summary>
		/// Destination port for the "ACK READY CTRP" message sent by SendLaunchResult.
		/// </summary>
		public void SetApplicationPort(int port)
		{
			appPort = port;
		}

		public void SetReadyMsg(string msg)
		{
			readyMsg = msg;
		}

		public void SetDialogTitle(string title)
		{
			mainForm.Text = title;
		}

		/// <summary>
		/// Decodes the reply as UTF-8 and splits on single spaces; only five or six parts starting
		/// "ACK HOSTNAME2" are valid. Example: "ACK HOSTNAME2 h1 n1 S1" gives host h1, name n1,
		/// serial S1, unrestricted; a sixth word "GROWN" also leaves it unrestricted, any other
		/// sixth word sets isRestriction. The IP comes from the sender's address, not the text.
		/// Invalid input returns an all-empty entry with bIsValidData false.
		/// </summary>
		private PalroEntry ParsePalroData(IPEndPoint ipdp, byte[] data, ref bool bIsValidData)
		{
			PalroEntry palroEntry;
			palroEntry.strPalroName = "";
			palroEntry.strHostname = "";
			palroEntry.strIP = "";
			palroEntry.strSerialNo = "";
			palroEntry.selectedEP = null;
			palroEntry.isRestriction = false;
			bIsValidData = false;

			string strMsg = System.Text.Encoding.UTF8.GetString(data);
			string[] msgParts = strMsg.Split(' ');

			System.Console.WriteLine(strMsg);
			// A host name, device name or serial containing a space changes the part count, so
			// such a reply is rejected.
			if ((msgParts.Count() == 6) ||(msgParts.Count() == 5))
			{
				if ((msgParts[0] == "ACK") && (msgParts[1] == "HOSTNAME2"))
				{
					palroEntry.strIP = ipdp.Address.ToString();

					System.Console.WriteLine(palroEntry.strIP);
					tracelog.TraceInformation(palroEntry.strIP);

					palroEntry.strHostname = msgParts[2];
					palroEntry.strPalroName = msgParts[3];
					palroEntry.strSerialNo = msgParts[4];
					if (msgParts.Count() == 5)
					{
						palroEntry.isRestriction = false;
					}
					else
					{
						palroEntry.isRestriction = msgParts[5] != "GROWN";
					}
					bIsValidData = true;
				}
			}

			return palroEntry;
		}

		/// <summary>
		/// For each unicast address of the interface: binds a fresh broadcast send socket to that
		/// address on palroPort, opens the reply listener on selectorPort, broadcasts the request
		/// ten times, then collects replies until a receive times out, an empty datagram arrives or
		/// the search is cancelled. Each new serial is added to palroList and pushed to the form.
		/// </summary>
		private void LoopInterface(NetworkInterface ni) {
			bool bIsItemDetected = false;
			// Reset on every call, so SearchPalroTask sees the value left by the last interface
			// searched.
			m_bAddressAlreadyInUse = false;
			Socket socket = null;

				IPInterfaceProperties properties = ni.GetIPProperties();

				IPAddress ipad = IPAddress.Parse(broadcastAddr);
				byte[] sendBytes = Encoding.UTF8.GetBytes(broadcastMsg);
				IPEndPoint ipep = new IPEndPoint(ipad, palroPort);
				foreach (UnicastIPAddressInformation ip in properties.UnicastAddresses)
				{
					// Each address gets its own send socket, once the previous one is let go.
					if (socket != null)
					{
						socket.Dispose();
					}
					socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress ,1);
					IPEndPoint endPoint = new IPEndPoint(ip.Address, palroPort);
					try
					{
						// Creating the listener is where AddressAlreadyInUse arises when
						// selectorPort is taken; that case is handled in the SocketException
						// branch below.
						UdpClient handleUdpClient = new UdpClient(selectorPort);
						handleUdpClient.DontFragment = true;
						// After broadcastTimeout ms with no datagram, Receive throws, which ends
						// listening on this address.
						handleUdpClient.Client.ReceiveTimeout = broadcastTimeout;
						try
						{
							socket.Bind(endPoint);
							// Ten sends 100 ms apart, about one second, while replies queue in the
							// listener opened above.
							for (int i = 0; i < 10; i++)
							{										
								Thread.Sleep(100);
								socket.SendTo(sendBytes, ipep);
							}

							while (!loopCancel)
							{
								try
								{
									PalroEntry receivedEntry;
									IPEndPoint currentEndPoint = null;
									byte[] receiveBytes = handleUdpClient.Receive(ref currentEndPoint);
									if (receiveBytes.Length == 0)
									{
										break;
									}

									bool bIsValidData = false;
									receivedEntry = this.ParsePalroData(currentEndPoint, receiveBytes, ref bIsValidData);
									if (!bIsValidData)
									{
										continue;
									}

									// Records the local address the request went out on, so later
									// exchanges can be bound to it.
									receivedEntry.selectedEP = endPoint;

									// 同じパロが既に追加済みか確認する
									bool bSameDeviceAlreadyAdded = false;
									// Ten broadcasts can draw repeated replies and one device can
									// be reached from several addresses; a serial already in
									// palroList is ignored.
									foreach (PalroEntry entry in palroList)
									{
										if (entry.strSerialNo == receivedEntry.strSerialNo)
										{
											bSameDeviceAlreadyAdded = true;
											break;
										}
									}
									if (!bSameDeviceAlreadyAdded)
									{
										palroList.Add(receivedEntry);

										// The staging list carries only the new entry to the form
										// and is emptied again right after.
										palroListAddOnly.Add(receivedEntry);
										mainForm.AddPalroList(palroListAddOnly);
										palroListAddOnly.RemoveAt(0);

										if (!loopCancel)
										{
											// Only the first device found in this call enables the
											// buttons and checks the list.
											if (!bIsItemDetected)
											{
												bIsItemDetected = true;
												mainForm.EnableCancelBtn();
												mainForm.EnableOKBtn();
												mainForm.EnableUsbBtn();
												mainForm.CheckPalroList();
											}
										}
									}
								}
								catch (Exception e)
								{
									System.Console.WriteLine(e.Message);
									break;
								}
							}
							// On cancel the listener is closed and the address loop is left;
							// otherwise the send socket is closed and the next address is tried.
							if (loopCancel)
							{
								handleUdpClient.Close();
								break;
							}
							socket.Close();
						}
						catch (Exception e)
						{
							System.Console.WriteLine(e.Message);
						}
						// Closing the listener frees selectorPort for the next address.
						handleUdpClient.Close();
					}
					catch (SocketException e)
					{
						System.Console.WriteLine(e.ErrorCode.ToString() + ":" + e.Message);
						if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
						{
							// Address already in use
							// ポートを使用しているプロセスを確認する
                            List<ProcessPort> listProcessPort = ProcessPortHelper.GetCurrentProcessPort( selectorPort );
                            // No owner found counts as the port not being in use.
                            if( listProcessPort.Count == 0 ){
                                m_bAddressAlreadyInUse = false;
                            }else{
                                Process cp = Process.GetCurrentProcess();
                                foreach( ProcessPort portOwner in listProcessPort ){
                                    if(portOwner.Id == cp.Id){
                                        m_bAddressAlreadyInUse = false;
                                        break;
                                    }else{
                                        m_bAddressAlreadyInUse = true;
                                        break;
                                    }
                                }
                            }

							if (m_bAddressAlreadyInUse)
							{
								// ポートが使用中なら参加できないのでここまで
								break;
							}
						}
						continue;
					}
					catch (Exception e)
					{
						System.Console.WriteLine(e.Message);
						continue;
					}
					if(loopCancel){
						break;
					}
				}
			// Disposes the last address's send socket; earlier ones were disposed at the top of
			// the loop.
			if (socket != null)
			{
				socket.Dispose();
			}
		}

		// パロ検索スレッドを開始
		public void SearchPalro()
		{
			// A cancelled search may still be waiting out its receive timeout on the reply port;
			// the new one starts after it, or it would find the port taken.
			if (palroSearch != null)
			{
				palroSearch.Join();
			}
			palroSearch = new Thread(SearchPalroTask);
			// As a background thread an unfinished search does not keep the process alive.
			palroSearch.IsBackground = true;
			palroSearch.Start();
		}

		// パロ検索スレッドの処理
		private void SearchPalroTask()
		{
			// Clears earlier results and runs LoopInterface on each interface that is up, not
			// loopback or tunnel and not described as virtual. Unless cancelled it then appends
			// the extra entry and enables the form's buttons; in preset mode it finally looks up
			// the preset serial. All of this runs on the search thread, not the form's.
			NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
			palroList.Clear();
			palroListAddOnly.Clear();
			loopCancel = false;
			foreach (NetworkInterface ni in interfaces)
			{
				if (ni.OperationalStatus == OperationalStatus.Up
					&& ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
					&& ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel
					&& ni.Description.ToLower().IndexOf(niDescript) < 0)
				{
					LoopInterface(ni);
				}
				if (loopCancel)
				{
					break;
				}
			}
			// A second full pass runs only when the first found nothing and no other process held
			// the reply port.
			if (!m_bAddressAlreadyInUse && palroList.Count == 0){
				foreach (NetworkInterface ni in interfaces)
				{
					if (ni.OperationalStatus == OperationalStatus.Up
						&& ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
						&& ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel
						&& ni.Description.ToLower().IndexOf(niDescript) < 0)
					{
						LoopInterface(ni);
					}
					if (loopCancel)
					{
						break;
					}
				}	
			}
			if (!loopCancel)
			{
				// palroInfo serves as scratch for the extra entry; the form's entry replaces it
				// when the dialog closes.
				palroInfo.strPalroName = OTHER_PALRO;
				palroInfo.strSerialNo = "";
				palroInfo.strHostname = "";
				palroInfo.strIP = "";
				palroInfo.selectedEP = null;
				palroInfo.isRestriction = false;
				palroListAddOnly.Add(palroInfo);
				mainForm.AddPalroList(palroListAddOnly);
				mainForm.EnableReSearchBtn();
				mainForm.EnableCancelBtn();
				mainForm.EnableOKBtn();
				mainForm.EnableUsbBtn();
				mainForm.CheckPalroList();
			}
			// idx stays -1 unless a listed serial equals the preset one and the form's search
			// returns an index; -1 switches the form to the lost-device failure style.
			if(bIsPreset){
				int idx = -1;
				foreach (PalroEntry entry in palroList)
				{
					if (entry.strSerialNo == serialNoPreset)
					{
						idx = mainForm.SearchForListView(serialNoPreset, ref idx);
						break;
					}
				}
				if(idx == -1){
					mainForm.SetDescription(notice_lost_01, notice_lost_02, notice_lost_03, null);
					mainForm.SetFormStyleDirectLaunchEndFailure();
				}
			}
		}

		// パロ検索を終了する仕組み
		public void SearchCancel()
		{
			loopCancel = true;
			palroSearch.Join();
		}

		/// <summary>
		/// Returns without waiting; Interrupt only reaches the thread while it sleeps or waits,
		/// such as between broadcasts, and a receive in progress runs to its timeout.
		/// </summary>
		public void SearchStop()
		{
			palroSearch.Interrupt();
			loopCancel = true;
		}

		// パロに接続共通処理
		// 接続パロの認証が有りかどうか調べる
		// 返値 -1:応答なし 0:認証していない 1:認証不要 2:認証済み 3:アプリ起動中
		public int CheckAuth(IPEndPoint useEP, string palroIP, string serialNum)
		{
			int nRetryCount = 0;
			int nAuthFlag = -1;
			// With noLauncher set and the serial equal to the one given to SetDefaultPalro,
			// nothing is sent and 1 is returned.
			if(noLauncher && palroSerial == serialNum){
				return 1;
			}
			UdpClient receiverUdp = null;
			Socket sender = null;
			try
			{
				// 受け取る側のUdpClient。６０秒たってもデータが来なければタイムアウトが起きる
				receiverUdp = new UdpClient(selectorPort);
				receiverUdp.DontFragment = true;
				// Three unanswered tries at 60 s each block the calling thread for about three
				// minutes.
				receiverUdp.Client.ReceiveTimeout = 60 * 1000;

				// 送信用のソケット
				sender = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
				sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress ,1);
				byte[] sendBytes = Encoding.UTF8.GetBytes(checkauthMsg);
				IPEndPoint senderEP = new IPEndPoint(IPAddress.Parse(palroIP), palroPort);
				sender.Bind(useEP);

				for (nRetryCount = 0; nRetryCount < 3; nRetryCount++)
				{
					try
					{
						System.Console.WriteLine("認証有無チェック. 送信=" + checkauthMsg);
						sender.SendTo(sendBytes, senderEP);

						IPEndPoint endPoint = null;
						byte[] receiveBytes = receiverUdp.Receive(ref endPoint);
						string strMsg = System.Text.Encoding.UTF8.GetString(receiveBytes);
						string[] msgParts = strMsg.Split(' ');
						if ((msgParts.Length == 3) && (msgParts[1] == "CHECKAUTH") && (msgParts[0] == "ACK"))
						{
							if(msgParts[2] == "AUTHED"){
								nAuthFlag = 2;
								System.Console.WriteLine("[" + strMsg + "]認証要求：認証済み");
							}else if(msgParts[2] == "AUTHCANCEL"){
								nAuthFlag = 3;
								mainForm.SetDescription(notice_busy_01, notice_busy_02, notice_busy_03, null);
								mainForm.SetFormStyleDirectLaunchEndFailure();
								System.Console.WriteLine("[" + strMsg + "]起動失敗：忙しい");
							}else{
								nAuthFlag = 0;
								System.Console.WriteLine("[" + strMsg + "]認証要求：認証していない");
							}
							break;
						}
					}
					catch (Exception e)
					{
						System.Console.WriteLine(e.Message);
					}
				}

				sender.Close();
				receiverUdp.Close();
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
				if (sender != null)
				{
					sender.Close();
				}
				if (receiverUdp != null)
				{
					receiverUdp.Close();
				}
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			// nRetryCount reaches 3 only when every try went unmatched; a setup failure leaves it
			// at 0, so the notice is not set twice.
			if(nRetryCount == 3)
			{
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			System.Console.WriteLine("認証有無チェック. ret=" + nAuthFlag);
			return nAuthFlag;
		}

		// パロに接続共通処理
		// 接続パロの認証を行う
		// 返値 -1:応答なし 0:成功 1:認証不要 2:失敗
		public int RequestAuth(IPEndPoint useEP, string palroIP, string serialNum, string authCode)
		{
			int nRetryCount = 0;
			int nAuthRet = -1;
			if(noLauncher && palroSerial == serialNum){
				return 1;
			}
			UdpClient receiverUdp = null;
			Socket sender = null;
			try
			{
				// 受け取る側のUdpClient。６０秒たってもデータが来なければタイムアウトが起きる
				receiverUdp = new UdpClient(selectorPort);
				receiverUdp.DontFragment = true;
				receiverUdp.Client.ReceiveTimeout = 60 * 1000;

				// 送信用のソケット
				sender = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
				sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress ,1);
				// A null authCode concatenates as empty, so only the prefix with its trailing
				// space is sent.
				byte[] sendBytes = Encoding.UTF8.GetBytes(authMsg + authCode);
				IPEndPoint senderEP = new IPEndPoint(IPAddress.Parse(palroIP), palroPort);
				sender.Bind(useEP);

				for (nRetryCount = 0; nRetryCount < 3; nRetryCount++)
				{
					try
					{
						System.Console.WriteLine("認証チェック. 送信=" + authMsg);
						sender.SendTo(sendBytes, senderEP);

						IPEndPoint endPoint = null;
						byte[] receiveBytes = receiverUdp.Receive(ref endPoint);
						string strMsg = System.Text.Encoding.UTF8.GetString(receiveBytes);
						string[] msgParts = strMsg.Split(' ');
						if ((msgParts.Length == 3) && (msgParts[1] == "REQUESTAUTH") && (msgParts[0] == "ACK"))
						{
							if(msgParts[2] == "AUTHOK"){
								nAuthRet = 0;
								System.Console.WriteLine("[" + strMsg + "]認証：OK");
							}else{
								nAuthRet = 2;
								System.Console.WriteLine("[" + strMsg + "]認証：NG");
							}
							break;
						}
					}
					catch (Exception e)
					{
						System.Console.WriteLine(e.Message);
					}
				}

				sender.Close();
				receiverUdp.Close();
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
				if (sender != null)
				{
					sender.Close();
				}
				if (receiverUdp != null)
				{
					receiverUdp.Close();
				}
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			if(nRetryCount == 3)
			{
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			System.Console.WriteLine("認証チェック. ret=" + nAuthRet);
			return nAuthRet;
		}

		// パロに接続共通処理
		// 接続パロに認証キャンセルを要求する
		public int CancelAuth(IPEndPoint useEP, string palroIP, string serialNum)
		{
			int nRetryCount = 0;
			int nAuthRet = -1;
			if(noLauncher && palroSerial == serialNum){
				return 1;
			}
			UdpClient receiverUdp = null;
			Socket sender = null;
			try
			{
				// 受け取る側のUdpClient。３秒たってもデータが来なければタイムアウトが起きる
				receiverUdp = new UdpClient(selectorPort);
				receiverUdp.DontFragment = true;
				receiverUdp.Client.ReceiveTimeout = 3 * 1000;

				// 送信用のソケット
				sender = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
				sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress ,1);
				byte[] sendBytes = Encoding.UTF8.GetBytes(cancelauthMsg);
				IPEndPoint senderEP = new IPEndPoint(IPAddress.Parse(palroIP), palroPort);
				sender.Bind(useEP);

				for (nRetryCount = 0; nRetryCount < 3; nRetryCount++)
				{
					try
					{
						System.Console.WriteLine("認証キャンセル. 送信=" + checkauthMsg);
						sender.SendTo(sendBytes, senderEP);

						IPEndPoint endPoint = null;
						byte[] receiveBytes = receiverUdp.Receive(ref endPoint);
						string strMsg = System.Text.Encoding.UTF8.GetString(receiveBytes);
						string[] msgParts = strMsg.Split(' ');
						if ((msgParts.Length == 2) && (msgParts[1] == "CANCELAUTH"))
						{
							System.Console.WriteLine("[" + strMsg + "]認証キャンセル");
							nAuthRet = 0;
							break;
						}
					}
					catch (Exception e)
					{
						System.Console.WriteLine(e.Message);
					}
				}

				receiverUdp.Close();
				sender.Close();
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
				if (sender != null)
				{
					sender.Close();
				}
				if (receiverUdp != null)
				{
					receiverUdp.Close();
				}
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			if(nRetryCount == 3)
			{
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			return nAuthRet;
		}

		// 接続パロにアプリ起動要求を送る
		// 返値 -1:起動失敗 1:起動不要 2:起動成功
		public int LaunchPalroApplication(IPEndPoint useEP, string palroIP, string serialNum)
		{
			int nRetryCount = 0;
			int nLaunchResult = -1;
			
			if(noLauncher && palroSerial == serialNum){
				return 1;
			}

            if(launcherCmd == ""){
                if (indifunc != null)
                {
                    indifunc();
                }
                mainForm.SetDescription("準備ができました。", "", "", lastIcon);
                mainForm.SetIcon(3);
                // DoEvents processes pending window messages so the new text is drawn before the
                // one-second sleep.
                Application.DoEvents();
								Thread.Sleep(1000);
                mainForm.FormClose();
                nLaunchResult = 2;
                return nLaunchResult;
            }

			UdpClient receiverUdp = null;
			Socket sender = null;
			try
			{
				// 受け取る側のUdpClient。３秒たってもデータが来なければタイムアウトが起きる
				receiverUdp = new UdpClient(selectorPort);
				receiverUdp.DontFragment = true;
				receiverUdp.Client.ReceiveTimeout = 3 * 1000;
				bool bIsSocketException = false;

				// 送信用のソケット
				sender = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
				sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress ,1);
				byte[] sendBytes = Encoding.UTF8.GetBytes(launcherCmd);
				IPEndPoint senderEP = new IPEndPoint(IPAddress.Parse(palroIP), palroPort);
				sender.Bind(useEP);

				mainForm.SetDescription(readyMsg, "", "", null);
                mainForm.SetIcon(2);
                Application.DoEvents();

				// Resends the launch command after each failed receive; five failures, receive
				// timeouts of 3 seconds each, about 15 seconds, end the loop. A reply of any other
				// shape resends without counting.
				while (true)
				{
					try
					{
						sender.SendTo(sendBytes, senderEP);

						IPEndPoint endPoint = null;
						byte[] receiveBytes = receiverUdp.Receive(ref endPoint);
						string strMsg = System.Text.Encoding.UTF8.GetString(receiveBytes);
						string[] msgParts = strMsg.Split(' ');
						if (msgParts.Length == 4)
						{
							if ((msgParts[1] == "LAUNCH") && (msgParts[2] == "CTRP"))
							{
								string sapieVer = msgParts[3];
								System.Console.WriteLine("SapieVersion[" + sapieVer + "]");

								if (msgParts[0] == "ACK")
								{
                                    //新しいバージョン
									if (indifunc != null)
									{
										indifunc();
									}
									mainForm.SetDescription("準備ができました。", "", "", lastIcon);
									mainForm.SetIcon(3);
									Application.DoEvents();
									Thread.Sleep(1000);
									mainForm.FormClose();
									nLaunchResult = 2;
									System.Console.WriteLine("[" + strMsg + "]起動成功");
									break;
								}
							}
						}
						else if (msgParts.Length == 5)
						{
							if ((msgParts[1] == "LAUNCH") && (msgParts[2] == "CTRP"))
							{
								string sapieVer = msgParts[3];
								System.Console.WriteLine("SapieVersion[" + sapieVer + "]");

								if (msgParts[0] == "NAK")
								{
                                    //起動不可（古い、使用中、その他）
									if(msgParts[4] == "VERSION"){
										mainForm.SetDescription(notice_olds_01, notice_olds_02, notice_olds_03, null);
										mainForm.SetFormStyleDirectLaunchEndFailure();
										System.Console.WriteLine("[" + strMsg + "]起動失敗：古い");
										break;
									}else if(msgParts[4] == "BUSY"){
										mainForm.SetDescription(notice_busy_01, notice_busy_02, notice_busy_03, null);
										mainForm.SetFormStyleDirectLaunchEndFailure();
										System.Console.WriteLine("[" + strMsg + "]起動失敗：忙しい");
										break;
									}else{
										mainForm.SetDescription(notice_busy_01, notice_busy_02, notice_busy_03, null);
										mainForm.SetFormStyleDirectLaunchEndFailure();
										System.Console.WriteLine("[" + strMsg + "]起動失敗：その他（とりあえず忙しいを表示）");
										break;
									}
								}
							}
						}
                    }
                    catch (SocketException e) when (e.SocketErrorCode != SocketError.TimedOut)
                    {
                        bIsSocketException = true;
                        System.Console.WriteLine("ソケットエラー：" + e.ErrorCode.ToString() + ":" + e.Message);
						break;
                    }
					catch (Exception e)
					{
						System.Console.WriteLine(e.Message);
						nRetryCount++;
						if(nRetryCount == 5)
						{
							break;
						}
					}
				}

				receiverUdp.Close();
				sender.Close();
				if(bIsSocketException)
				{
                    if (indifunc != null)
                    {
                        indifunc();
                    }
                    mainForm.SetDescription("準備ができました。", "", "", lastIcon);
                    mainForm.SetIcon(3);
                    Application.DoEvents();
                    Thread.Sleep(1000);
                    mainForm.FormClose();
                    nLaunchResult = 2;
                }
			}
			catch (Exception e)
			{
				System.Console.WriteLine("接続時エラー：" + e.Message);
				if (sender != null)
				{
					sender.Close();
				}
				if (receiverUdp != null)
				{
					receiverUdp.Close();
				}
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			if(nRetryCount == 5)
			{
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			return nLaunchResult;
		}

		// アプリ起動シーケンス 4.0
		// アプリ起動要求に対する結果レスポンスを受けたら
		// 今すぐレポート受け入れ準備を開始しましょうの
		// レスポンスを待ち受ける
		public void AppWakeupReady(IPEndPoint useEP, string palroIP)
		{
			// The listener runs in the background and this returns at once; the finalizer joins
			// launchResultRecv.
			launchResultRecv = new Thread(AppWakeupReceive);
			launchResultRecv.IsBackground = true;
			launchResultRecv.Start();
		}

		// アプリ起動シーケンス 4.0
		// 今すぐレポート受け入れ準備を開始しましょう受信処理
		private void AppWakeupReceive()
		{
			// Waits up to 60 s for one datagram on selectorPort and accepts only the exact text
			// "REQ READY CTRP". SendLaunchResult runs before the ready text and form close, so
			// those wait until its loop ends, typically after a 5-second receive with no datagram.
			// A timeout, other text or any error shows the timeout notice and error status.
			bool bLaunchSuccess = false;
			UdpClient receiverUdp = null;
			try
			{
				// 受け取る側のUdpClient。１分たってもデータが来なければタイムアウトが起きる
				receiverUdp = new UdpClient(selectorPort);
				receiverUdp.DontFragment = true;
				receiverUdp.Client.ReceiveTimeout = 60 * 1000;

				// 電文受け取り
				IPEndPoint currentEndPoint = null;
				byte[] receiveBytes = receiverUdp.Receive(ref currentEndPoint);
				string strMsg = System.Text.Encoding.UTF8.GetString(receiveBytes);
				if (strMsg == "REQ READY CTRP")
				{
					// アプリに連絡
					receiverUdp.Close();
					bLaunchSuccess = true;
					SendLaunchResult();

					if (indifunc != null)
					{
						indifunc();
					}
					mainForm.SetDescription("準備ができました。", "", "", lastIcon);
					mainForm.SetIcon(3);
					Thread.Sleep(1000);
					mainForm.FormClose();
				}
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
			}
			if (!bLaunchSuccess)
			{
				mainForm.SetDescription(notice_tout_01, notice_tout_02, notice_tout_03, null);
				mainForm.SetErrorStatus();
				mainForm.SetFormStyleDirectLaunchEndFailure();
			}
			// Covers the paths that did not close the listener above.
			if (receiverUdp != null)
			{
				receiverUdp.Close();
			}
		}

		// アプリ起動シーケンス 4.0
		// アプリ起動要求に対する結果レスポンスを受けたら
		// 今すぐレポート受け入れ準備を開始しましょうの
		// レスポンスを送信する
		private void SendLaunchResult()
		{
			// Sends "ACK READY CTRP" to the selected device at appPort, then sends it once more
			// for each further "REQ READY CTRP" received; other datagrams get no answer. The loop
			// ends when selectorEnd is set or when a 5-second receive throws, which the catch
			// absorbs.
			UdpClient handleUdpClient = null;
			try
			{
				bool bIsSendReady = true;
				byte[] sendBytes = Encoding.UTF8.GetBytes("ACK READY CTRP");
				handleUdpClient = new UdpClient(selectorPort);
				handleUdpClient.DontFragment = true;
				handleUdpClient.Client.ReceiveTimeout = 5000;

				// The form's selection is parsed as IP address text; text that is not an address
				// throws, is caught below, and nothing is sent.
				IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(mainForm.GetSelectedPalro()), appPort);

				while (!selectorEnd)
				{
					if (bIsSendReady)
					{
						handleUdpClient.Send(sendBytes, sendBytes.Length, ipep);
						bIsSendReady = false;
					}

					IPEndPoint endPoint = null;
					byte[] receiveBytes = handleUdpClient.Receive(ref endPoint);
					if (Encoding.UTF8.GetString(receiveBytes) == "REQ READY CTRP")
					{
						bIsSendReady = true;
					}
					else
					{
						bIsSendReady = false;
					}
				}
				handleUdpClient.Close();
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
				if (handleUdpClient != null)
				{
					handleUdpClient.Close();
				}
			}
		}

		/// <summary>
		/// Shows an information box, runs the callback, marks the USB route for IsConnectUsb and
		/// closes the form so ShowSelector returns.
		/// </summary>
		public void ConnectUsbReady()
		{
			MessageBox.Show("[ USBメモリーで設定する ]は、PALRO のシステムソフトウェアのバージョンが 4.4 以上からご使用いただけます。", "PALRO Fwappar", MessageBoxButtons.OK, MessageBoxIcon.Information);

			if (indifunc != null)
			{
				indifunc();
			}
			m_bIsConnectUsb = true;
			mainForm.FormClose();
		}

		public bool IsConnectUsb()
		{
			return m_bIsConnectUsb;
		}

	}
}
