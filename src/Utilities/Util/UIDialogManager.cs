/*
 * Passes dialog, task-completion and window calls straight through to the framework so callers can
 * work against IDialogManager.
 */
using System.Threading.Tasks;
using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Box.Utilities.Util
{
    public class UIDialogManager: IDialogManager
    {
        public void ShowTaskDialog(TaskDialog taskDialog)
        {
            taskDialog.Show();
        }

        public TaskCompletionSource<int> SetTaskCompletionSourceResult(TaskCompletionSource<int> taskCompletionSource, int result)
        {
            // SetResult throws if the source is already completed, so each source can be completed
            // only once through this method.
            taskCompletionSource.SetResult(result);
            return taskCompletionSource;
        }

        public int GetTaskCompletionSourceResult(TaskCompletionSource<int> taskCompletionSource)
        {
            // Task.Result blocks the calling thread until the source has been completed.
            return taskCompletionSource.Task.Result;
        }

        public void HideFromTaskSwitcher(Window window)
        {
            window.HideFromTaskSwitcher();
        }
    }
}
