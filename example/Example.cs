// Example host: shows the selector and prints what it returns.
// mono Example.exe broadcastAddr launcherCmd [direct serial | default serial]
using System;
using PalroSelector;

static class Example
{
	[STAThread]
	static void Main(string[] args)
	{
		PalroSelector.PalroSelector selector = new PalroSelector.PalroSelector();
		// args[0] is the broadcast address the search uses; args[1], passed to ShowSelector, is
		// the launcher command the chosen robot receives.
		selector.broadcastAddr = args[0];
		selector.SetDialogTitle("Example host");
		selector.SetApplicationPort(50080);
		selector.SetCallback(() => Console.WriteLine("callback: " + selector.GetFastPalroName() + " " + selector.GetFastIpAddress()));
		string selected;
		// With "direct", args[3] is the serial number of the robot to connect as soon as it is
		// found, with no list shown.
		if (args.Length > 3 && args[2] == "direct")
		{
			selected = selector.ShowSelector(null, args[1], false, args[3]);
		}
		else if (args.Length > 3 && args[2] == "default")
		{
			// With "default", that robot is marked and preselected, and the true argument returns
			// the choice without authorising or launching.
			selector.SetDefaultPalro(LastSelectType.SerialNo, args[3]);
			selected = selector.ShowSelector(null, args[1], true);
		}
		else
		{
			selected = selector.ShowSelector(null, args[1]);
		}
		Console.WriteLine("ShowSelector: " + selected);
		Console.WriteLine("name: " + selector.GetPalroName() + ", host: " + selector.GetHostName() + ", serial: " + selector.GetSerialNum() + ", IP: " + selector.GetIpAddress());
		Console.WriteLine("restricted: " + selector.IsRestriction() + ", USB: " + selector.IsConnectUsb());
	}
}
