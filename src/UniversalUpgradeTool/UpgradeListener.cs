using System.Windows.Forms;
using Archive;
using Comms;

namespace UniversalUpgradeTool
{
    class UpgradeListener : Form
    {
        public ClockConnectionInfo info;

        public UpgradeListener(TekArchive firmware)
        {
        }
    }
}
