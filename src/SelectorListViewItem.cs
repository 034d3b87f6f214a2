/*
 * List row that also carries a device's endpoint and restriction flag.
 */
using System.Net;
using System.Windows.Forms;

namespace PalroSelector
{
	class SelectorListViewItem : ListViewItem
	{
		public IPEndPoint hostIP;
		public bool isRestriction;
	}
}
