// Stand-in for the Windows API Code Pack's TaskDialog, which no package registry here serves.
// It holds only the member that UIDialogManager calls.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public class TaskDialog
    {
        /// <summary>
        /// Opens a modal Windows Forms dialog and returns when it is closed.
        /// </summary>
        public void Show()
        {
            using (Form form = new Form())
            {
                form.ShowDialog();
            }
        }
    }
}
