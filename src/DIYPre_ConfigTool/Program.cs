/*
 * hid_init runs before the window opens and hid_exit after the message loop ends, so all HID use
 * happens between them. The form's constructor creates the shared controller.
 */
using System;
using System.Windows.Forms;
using HIDInterface;

namespace DIYPre_ConfigTool
{
   
    static class Program
    {
        public const byte APPLICATION_VERSION = 1;


        /// <summary>
        /// Set by the MainForm constructor. Form code reaches the controller only through this
        /// field.
        /// </summary>
        public static MainController mainController;
       
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            HidApi.hid_init();
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            HidApi.hid_exit();
        }
         
    }
}
