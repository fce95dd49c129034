using System;
using System.Threading;
using System.Windows.Forms;
using DIYPre_ConfigTool;

namespace HIDInterface
{
    /// <summary>
    /// A device that owns a window of its own. The subclasses create the window for their product;
    /// a device of another product has none. The window is shown on attach, hidden and restored
    /// through the main window, and closed for good when the device is removed.
    /// </summary>
    public class HidDevice : HidDeviceLogic
    {
        // the edit form registers its update button refresh with the device
        public delegate void updateButtonOnEditFormCallBack();
        private updateButtonOnEditFormCallBack _updateButtonCallBack;

        protected readonly uint usbPacketLength;
        private Form _editForm;
        private MainForm _mainForm;
        private SynchronizationContext _uiContext;

        public HidDevice(IntPtr deviceHandle, ushort aVendorId, ushort aProductId, string path, uint usbPacketLen)
            : base(deviceHandle, aVendorId, aProductId, path, usbPacketLen)
        {
            usbPacketLength = usbPacketLen;
        }

        public virtual Form CreateEditForm()
        {
            return null;
        }

        public Form EditForm
        {
            get { return _editForm; }
        }

        /// <summary>
        /// Called on the UI thread for every attach. The form is created now and shown through the
        /// context once the attach handling has returned, so the main window's queries of the
        /// device come first.
        /// </summary>
        public void PrepareEditForm(SynchronizationContext uiContext, MainForm mainForm)
        {
            _uiContext = uiContext;
            _mainForm = mainForm;
            if (_editForm == null)
            {
                _editForm = CreateEditForm();
            }
            if (_editForm != null)
            {
                // FormClosing unboxes the Tag, so it is set before the form can close.
                _editForm.Tag = 0;
                _uiContext.Post(delegate { ShowEditForm(); }, null);
            }
        }

        /// <summary>
        /// Shows the form with Tag 0 while the main window is hidden.
        /// </summary>
        public void ShowEditForm()
        {
            if (_editForm != null && !_editForm.IsDisposed)
            {
                if (_mainForm != null)
                {
                    _mainForm.Hide();
                }
                _editForm.Tag = 0;
                _editForm.Show();
            }
        }

        /// <summary>
        /// A user close of the form hides it; the main window comes back and can restore it.
        /// </summary>
        public void HideEditForm()
        {
            _editForm.Hide();
            if (_mainForm != null)
            {
                _mainForm.LastHiddenDevice = this;
                _mainForm.Show();
            }
        }

        public void AddCallBackUpdateButtonOnEditForm(updateButtonOnEditFormCallBack callBack)
        {
            _updateButtonCallBack -= callBack;
            _updateButtonCallBack += callBack;
        }

        public override void UpdateFormButtons()
        {
            if (_updateButtonCallBack != null)
            {
                _updateButtonCallBack();
            }
        }

        /// <summary>
        /// Runs on the scanner thread when the device is removed. The form is closed for good on
        /// the UI thread, with a Tag other than 0 so FormClosing lets it go.
        /// </summary>
        public override void Close()
        {
            base.Close();
            Form editForm = _editForm;
            _editForm = null;
            if (editForm != null && _uiContext != null)
            {
                _uiContext.Post(delegate
                {
                    editForm.Tag = 1;
                    editForm.Close();
                }, null);
            }
        }
    }
}
