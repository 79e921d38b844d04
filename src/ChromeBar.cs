/*
 * Draws a custom title strip with the app's icon and name, a bottom border line, and minimize,
 * maximize and close buttons aligned to the right that act on the form hosting the bar. A
 * left-button press on the strip is handed to that form through Win32 calls. A left double-click
 * toggles the maximized state through the same Toggle method that the middle button uses.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
namespace SyviRix {
    internal sealed class ChromeBar : Control {
        [DllImport("user32.dll")] static extern bool ReleaseCapture(); [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        readonly ChromeButton minimize = new ChromeButton("minimize"), maximize = new ChromeButton("maximize"), close = new ChromeButton("close");
        internal ChromeBar() { DoubleBuffered=true; BackColor=Ui.Background; Controls.AddRange(new Control[] { minimize,maximize,close }); minimize.Click += (_,__) => FindForm().WindowState=FormWindowState.Minimized; maximize.Click += (_,__) => Toggle(); close.Click += (_,__) => FindForm().Close(); MouseDoubleClick += (_,e) => { if (e.Button == MouseButtons.Left) Toggle(); }; }
        void Toggle() { var window = FindForm(); if (window != null) window.WindowState = window.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }
        /// <summary>
        /// Each button is 1.28 times the bar height wide, and the buttons are laid out from right
        /// to left. At a Height of 40 that is 51 pixels, so close starts at Width-51, maximize at
        /// Width-102 and minimize at Width-153.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); var width=(int)(Height*1.28F); close.SetBounds(Width-width,0,width,Height); maximize.SetBounds(Width-width*2,0,width,Height); minimize.SetBounds(Width-width*3,0,width,Height); }
        /// <summary>
        /// Mouse capture is released before the message is sent to the form's handle, so the form,
        /// not this control, takes over the press.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(FindForm().Handle,0x00A1,new IntPtr(2),IntPtr.Zero); } }
        /// <summary>
        /// The title box starts 1.5 heights in and ends four heights before the right edge, which
        /// keeps it clear of the three buttons that together span 3.84 heights.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); Ui.Printer(e.Graphics, new RectangleF(Height*.6F,Height*.26F,Height*.44F,Height*.44F)); Ui.Text(e.Graphics,"SyviRix • Epson Care",Font,new Rectangle((int)(Height*1.5F),0,Width-(int)(Height*5.5F),Height),Ui.Ink,TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter); using (var pen=new Pen(Ui.Border)) e.Graphics.DrawLine(pen,0,Height-1,Width,Height-1); }
    }
}
