/*
 * Defines the main form, whose constructor only runs the designer-generated InitializeComponent.
 */
using System.Windows.Forms;

namespace Win7Finger
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
