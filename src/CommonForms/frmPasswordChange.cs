using System.Windows.Forms;
using DRALAZO;

namespace CommonForms
{
    class frmPasswordChange : Form
    {
        public frmPasswordChange(DralazoSet values, bool showCurrent, bool checkPolicy)
        {
        }
    }

    class frmDualPasswordChange : Form
    {
        public frmDualPasswordChange(DralazoSet values, bool showCurrent, bool checkPolicy)
        {
        }
    }
}
