/*
 * Wraps the native window handle of a WPF visual in a Windows Forms IWin32Window. This lets WPF
 * windows act as owners for Windows Forms dialogs and other APIs that expect one.
 */
using System;


using System.Linq;


using System.Windows;

using System.Windows.Forms;

using System.Windows.Media;

using System.Windows.Interop;



namespace ESRI.PS.A4IConfigUtil
{
    public static class WPFExtensions
    {

        /// <summary>

        /// Returns an IWin32Window from a Visual object.

        /// </summary>

        public static System.Windows.Forms.IWin32Window GetIWin32Window(this Visual visual)
        {

            // The visual must already be hosted in an HwndSource. Otherwise the cast yields null
            // and reading Handle throws.
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            return new OldWindow(source.Handle);

        }



        /// <summary>

        /// An implementation of System.Windows.Forms.IWin32Window. Used by GetIWin32Window

        /// </summary>

        private class OldWindow : System.Windows.Forms.IWin32Window
        {

            /// <summary>
            /// The handle is captured once and never refreshed.
            /// </summary>
            readonly IntPtr _handle;

            public OldWindow(IntPtr handle)
            {

                _handle = handle;

            }



            #region IWin32Window Members



            /// <summary>
            /// Explicit implementation: Handle is only reachable through an IWin32Window reference.
            /// </summary>
            IntPtr System.Windows.Forms.IWin32Window.Handle
            {

                get { return _handle; }

            }



            #endregion

        }
    }
}
