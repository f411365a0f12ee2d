/*
 * Shows a window that runs the shared update manager and displays its progress. The constructor
 * builds the list, progress bar and status label, then subscribes to the manager's patch and error
 * events. Once the window is shown, a background thread runs the update. Each handler passes its
 * work to the UI thread through Invoke: a list item is added when a patch begins, then checked and
 * the bar moved when it ends. At the end the thread sets the status, starts the application or
 * shows the error, and closes the window.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PatchManager.Controls;
using PatchManager.Core;
using PatchUtils.WinUI.InfoBox;

namespace PatchManager
{
    /// <summary>
    /// The update window: lists each patch as it is applied, shows the progress, runs the update
    /// on a background thread and, on success, starts the application.
    /// </summary>
    internal class MainForm : Form
    {
        private const string FormCaption = "Оновлення програми";
        private const string PatchesColumnCaption = "Оновлення";
        private const string UpdateRunningStatus = "Виконується оновлення...";
        private const string UpdateSucceededStatus = "Оновлення завершено.";
        private const string UpdateFailedStatus = "Оновлення не виконано.";

        private readonly UpdateMode _updateMode;
        private readonly CustomReadOnlyListView _patchesListView;
        private readonly ProgressBar _progressBar;
        private readonly Label _statusLabel;

        public MainForm(UpdateMode updateMode)
        {
            _updateMode = updateMode;

            Text = FormCaption;
            ClientSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            _patchesListView = new CustomReadOnlyListView
            {
                CheckBoxes = true,
                View = View.Details,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Bounds = new Rectangle(12, 12, 496, 260)
            };
            _patchesListView.Columns.Add(PatchesColumnCaption, 470);
            _progressBar = new ProgressBar { Bounds = new Rectangle(12, 284, 496, 23) };
            _statusLabel = new Label { Bounds = new Rectangle(12, 318, 496, 30), Text = UpdateRunningStatus };
            Controls.AddRange(new Control[] { _patchesListView, _progressBar, _statusLabel });

            // These handlers run on the update's background thread, which is why each of them goes
            // through Invoke.
            Program.s_updateManager.BeginApplyPatch += UpdateManager_BeginApplyPatch;
            Program.s_updateManager.EndApplyPatch += UpdateManager_EndApplyPatch;
            Program.s_updateManager.LogicErrorOccured += (sender, e) => Program.LogException(e.Parameter);
            Program.s_updateManager.UnhandledErrorOccured += (sender, e) => Program.LogException(e.Parameter);
            Program.s_updateManager.RollbackUpdateErrorOccured += (sender, e) => Program.LogException(e.Parameter);
            Program.s_updateManager.LogicWarningOccured += (sender, e) => Program.LogWarning(e.Parameter);
        }

        /// <summary>
        /// Starts the update once the window is on screen.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting only after Shown means the window handle that Invoke needs already exists.
            // As a background thread, it does not keep the process alive.
            new Thread(RunUpdate) { IsBackground = true }.Start();
        }

        private void RunUpdate()
        {
            // File mode passes the form to the manager; any other mode calls UpdateAll.
            var resultCode = _updateMode == UpdateMode.File
                                 ? Program.s_updateManager.UpdateFromFile(this)
                                 : Program.s_updateManager.UpdateAll();
            if (resultCode == ResultCode.Success)
            {
                // Invoke waits for the label change, so the status reads as finished before the
                // application is started.
                Invoke(new InvokeDelegate(() => _statusLabel.Text = UpdateSucceededStatus));
                Program.s_updateManager.RunApplication();
            }
            else
            {
                Invoke(new InvokeDelegate(() => _statusLabel.Text = UpdateFailedStatus));
                // When the manager holds no error, a LogicException built from the result code
                // supplies that code's message. InfoBox moves the box to the UI thread itself.
                InfoBox.ShowError(this, Program.s_updateManager.Error ?? new LogicException(resultCode));
            }
            // Runs after both success and failure, once the result has been shown.
            Invoke(new InvokeDelegate(Close));
        }

        private void AddListViewItem(string patchName)
        {
            _patchesListView.Items.Add(patchName).EnsureVisible();
        }

        /// <summary>
        /// Checks the last item of the patch that ended.
        /// </summary>
        private void CheckListViewItem(string patchName)
        {
            // The same patch name can be listed more than once. Taking the last match checks the
            // item just added by the begin handler. When there is no match, nothing is checked.
            var item = _patchesListView.Items.Cast<ListViewItem>().LastOrDefault(listViewItem => listViewItem.Text == patchName);
            if (item != null)
            {
                item.Checked = true;
            }
        }

        /// <summary>
        /// The applied count can exceed the total (archive updates are not counted in it), so the
        /// value is kept within the bar.
        /// </summary>
        private void ChangeProgressBarStatus(int appliedUpdatesCount, int totalUpdatesCount)
        {
            // Examples: a total of 0 gives Maximum 1; 5 applied of 3 gives Value 3.
            _progressBar.Maximum = Math.Max(totalUpdatesCount, 1);
            _progressBar.Value = Math.Min(appliedUpdatesCount, _progressBar.Maximum);
        }

        private void UpdateManager_BeginApplyPatch(object sender, ParameterEventArgs<string> e)
        {
            Invoke(new AddListViewItemCallback(AddListViewItem), e.Parameter);
        }

        private void UpdateManager_EndApplyPatch(object sender, UpdateAppliedEventArgs e)
        {
            // AddListViewItemCallback is reused here because CheckListViewItem also takes a single
            // patch name.
            Invoke(new AddListViewItemCallback(CheckListViewItem), e.UpdateName);
            Invoke(new ChangeProgressBarStatusCallback(ChangeProgressBarStatus), e.AppliedUpdatesCount, e.TotalUpdatesCount);
        }
    }
}
