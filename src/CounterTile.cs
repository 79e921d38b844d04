/*
 * Shows one counter as a rounded tile with a circular icon, a caption, a headline reading and a
 * points line. Apply turns a status dictionary into the two display strings and the accessible
 * description, then repaints. OnPaint only draws those strings, scaling the whole layout from the
 * control's height.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace SyviRix {
    internal sealed class CounterTile : Control {
        /// <summary>
        /// Reading and Amount keep their waiting values until Apply is called.
        /// </summary>
        internal readonly string Kind,Caption; internal string Reading="Aguardando leitura", Amount="—";
        internal CounterTile(string kind,string caption) { Kind=kind;Caption=caption; AccessibleName=caption; DoubleBuffered=true; SetStyle(ControlStyles.SupportsTransparentBackColor,true); BackColor=Color.Transparent; }
        /// <summary>
        /// The percentage is displayed as sent, not computed from value and limit.
        /// </summary>
        internal void Apply(Dictionary<string,object> value) {
            var status=Data.Text(value,"status"); object points,limit,percentage;
            // A reading is shown only when status is read and value, limit and percentage are all
            // present and non-null. Otherwise, a status of unavailable gives the not-available
            // text, and anything else, including a missing status, keeps the waiting text.
            if (status=="read" && value.TryGetValue("value",out points) && points != null && value.TryGetValue("limit",out limit) && limit != null && value.TryGetValue("percentage",out percentage) && percentage != null) {
                var pointsValue=Convert.ToDouble(points); var limitValue=Convert.ToDouble(limit); var percent=Convert.ToDouble(percentage); var culture=System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                // All three values must be finite, with points and percentage at least zero and
                // the limit strictly positive. For example, value 1234, limit 5000 and percentage
                // 24.68 give 24,68% and 1.234 / 5.000 pontos in pt-BR format, while a limit of 0
                // drops to not available.
                if (!double.IsNaN(pointsValue) && !double.IsInfinity(pointsValue) && pointsValue >= 0 && !double.IsNaN(limitValue) && !double.IsInfinity(limitValue) && limitValue > 0 && !double.IsNaN(percent) && !double.IsInfinity(percent) && percent >= 0) { Reading=percent.ToString("0.##",culture)+"%"; Amount=pointsValue.ToString("N0",culture)+" / "+limitValue.ToString("N0",culture)+" pontos"; }
                else { Reading="Não disponível"; Amount="—"; }
            }
            else { Reading=status=="unavailable"?"Não disponível":"Aguardando leitura"; Amount="—"; }
            AccessibleDescription=Reading+"; "+Amount; Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            // All coordinates are defined in a design space 103 pixels tall, so a 206-pixel tile
            // doubles every offset and font size.
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias; var scale=Height/103F; Ui.Neo(e.Graphics,new RectangleF(1,1,Width-3,Height-3),14*scale,true);
            var iconFrame=new RectangleF(17*scale,12*scale,70*scale,70*scale); using (var fill=new LinearGradientBrush(iconFrame,Color.White,Color.FromArgb(222,249,239),50)) e.Graphics.FillEllipse(fill,iconFrame); using (var line=new Pen(Color.White,1.2F)) e.Graphics.DrawEllipse(line,iconFrame);
            // A reading that ends in % uses the larger 27-unit font, while the text messages use
            // 19 units so that they fit in the same row.
            Ui.Symbol(e.Graphics,Kind,new RectangleF(34*scale,29*scale,36*scale,36*scale),Ui.Success,4); using (var captionFont=new Font("Segoe UI",15*scale,FontStyle.Regular,GraphicsUnit.Pixel)) using (var readingFont=new Font("Segoe UI",Reading.EndsWith("%")?27*scale:19*scale,FontStyle.Bold,GraphicsUnit.Pixel)) using (var amountFont=new Font("Segoe UI",16*scale,FontStyle.Regular,GraphicsUnit.Pixel)) {
            var x=(int)(110*scale); var width=Width-x-(int)(10*scale); Ui.Text(e.Graphics,Caption,captionFont,new Rectangle(x,(int)(14*scale),width,(int)(24*scale)),Ui.Muted,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding); Ui.Text(e.Graphics,Reading,readingFont,new Rectangle(x,(int)(38*scale),width,(int)(31*scale)),Ui.Cyan,TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding); Ui.Text(e.Graphics,Amount,amountFont,new Rectangle(x,(int)(71*scale),width,(int)(24*scale)),Ui.Cyan,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding); }
        }
    }
}
