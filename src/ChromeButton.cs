/*
 * Paints a borderless caption button whose symbol and hover colour depend on its kind string, and
 * repaints whenever the pointer enters or leaves.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
namespace SyviRix {
    internal sealed class ChromeButton : Button {
        internal string Kind; bool hovering;
        /// <summary>
        /// Any kind other than close or maximize gets the minimize accessible name.
        /// </summary>
        internal ChromeButton(string kind) { Kind=kind; AccessibleName = kind=="close"?"Fechar": kind=="maximize"?"Maximizar ou restaurar":"Minimizar"; SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0; BackColor=Ui.Background; }
        protected override void OnMouseEnter(EventArgs e) { hovering=true; Invalidate(); base.OnMouseEnter(e); } protected override void OnMouseLeave(EventArgs e) { hovering=false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Hovering fills a close button with a red tone and every other kind with the inset
        /// colour. The symbol is a centred square 65% of the height, drawn white only on a hovered
        /// close button.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(hovering?(Kind=="close"?Color.FromArgb(181,45,63):Ui.Inset):Ui.Background); var size=Height*.65F; Ui.Symbol(e.Graphics, Kind, new RectangleF((Width-size)/2,(Height-size)/2,size,size), hovering&&Kind=="close"?Color.White:Ui.Muted, 2.4F); }
    }
}
