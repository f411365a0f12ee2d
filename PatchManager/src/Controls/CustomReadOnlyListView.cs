using System.Windows.Forms;

namespace PatchManager.Controls
{
    /// <summary> This class is used to create a read-ONLY ListView. This means that check boxes are still enabled but the user cannot change the check state. </summary>
    internal class CustomReadOnlyListView : ListView
    {
        private bool _userClicked;

        /// <summary>
        /// Double-clicks are dropped before they reach the base list view, so one path that could
        /// toggle a check box never runs.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            //ignore WM_LBUTTONDBLCLK so a double click
            //cannot change the check state.
            if (m.Msg != 0x0203)
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// These mouse handlers only set the flag and skip the base call, so Click and MouseClick
        /// events are never raised to subscribers.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) { _userClicked = true; }
        protected override void OnClick(System.EventArgs e) { _userClicked = true; }
        protected override void OnMouseDown(MouseEventArgs e) { _userClicked = true; }
        protected override void OnMouseDoubleClick(MouseEventArgs e) { _userClicked = true; }
        protected override void OnDoubleClick(System.EventArgs e) { _userClicked = true; }

        /// <summary>
        /// A pressed key marks the check change it may cause (the space bar toggles an item)
        /// before the list handles the key; releasing the key or the mouse button ends the input,
        /// so a later change made by code is kept.
        /// </summary>
        public override bool PreProcessMessage(ref Message msg)
        {
            //WM_KEYDOWN
            if (msg.Msg == 0x0100) _userClicked = true;
            return base.PreProcessMessage(ref msg);
        }
        protected override void OnKeyUp(KeyEventArgs e) { _userClicked = false; base.OnKeyUp(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _userClicked = false; base.OnMouseUp(e); }

        //when selection changes, set selected to false.
        //otherwise, items show being selected and unselected
        //when mouse is clicked on them.
        protected override void OnItemSelectionChanged(ListViewItemSelectionChangedEventArgs e)
        {
            // Items are deselected as soon as they are selected, so the list never shows a
            // selection.
            e.Item.Selected = false;
            base.OnItemSelectionChanged(e);
        }

        /// <summary>
        /// The flag marks a check change that followed mouse or key input; only one change is
        /// cancelled per input, because the flag is reset here.
        /// </summary>
        protected override void OnItemCheck(ItemCheckEventArgs e)
        {
            //if the state was due to user interaction, then revert
            //back to the current value - i.e. so the state can only
            //be changed through code, not by user.
            if (_userClicked) e.NewValue = e.CurrentValue;
            _userClicked = false;
            base.OnItemCheck(e);
        }
    }
}
