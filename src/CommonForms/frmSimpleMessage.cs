using System.Drawing;
using System.Windows.Forms;

namespace CommonForms
{
    class frmSimpleMessage : Form
    {
        public frmSimpleMessage(Icon icon, string heading, string message, params string[] buttons)
        {
        }
    }
}
