using System.Net;
using System.Windows.Forms;

namespace CommonForms
{
    class frmIPEntry : Form
    {
        public IPAddress Address;

        public frmIPEntry(string title, string prompt, IPAddress initial)
        {
        }
    }
}
