using System.Threading.Tasks;
using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Box.Utilities.Util
{
    /// <summary>
    /// Dialog and window helpers, so that callers can substitute them.
    /// </summary>
    public interface IDialogManager
    {
        void ShowTaskDialog(TaskDialog taskDialog);

        TaskCompletionSource<int> SetTaskCompletionSourceResult(TaskCompletionSource<int> taskCompletionSource, int result);

        int GetTaskCompletionSourceResult(TaskCompletionSource<int> taskCompletionSource);

        void HideFromTaskSwitcher(Window window);
    }
}
