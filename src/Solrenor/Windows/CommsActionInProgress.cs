using System.Threading;
using System.Windows.Forms;

namespace Solrenor.Windows
{
    class CommsActionInProgress : Form
    {
        public CommsActionInProgress(CancellationTokenSource cts, string heading, string message)
        {
        }

        public void Result(string message)
        {
        }
    }
}
