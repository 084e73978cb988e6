/*
 * Shows a fixed, always-on-top tool window with two resource-defined labels.
 */
using System.Windows.Forms;

namespace Bravibex.Forms
{
    public partial class FormInfoMessage : Form
    {

        public FormInfoMessage()
        {
            InitializeComponent();
        }


    }
}
