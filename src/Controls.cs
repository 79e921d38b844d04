/*
 * Custom-painted WinForms controls for a status badge, a multi-mode button, a sidebar panel, a
 * progress bar, a stage icon and a five-step stage strip. Each control sizes its drawing from its
 * own Height or Width, scaled against fixed design sizes. StageMotion is shared by StageIcon and
 * StageStrip to draw a phase symbol with per-phase motion. The animation inputs (Frame,
 * PulseFrame, Running, Phase) are plain fields, so whoever advances them must call Invalidate for
 * the change to show. TechProgress.Value is the exception: it repaints itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SyviRix {
    /// <summary>
    /// Pill-shaped badge with a status dot, a lock symbol and a caption, all laid out in multiples
    /// of Height. Connected and Caption are plain fields, so changing them only shows after
    /// Invalidate.
    /// </summary>
    internal sealed class ConnectionBadge : Control {
        internal bool Connected;
        internal string Caption = "Ative seu acesso";
        internal ConnectionBadge() {
            DoubleBuffered=true; SetStyle(ControlStyles.SupportsTransparentBackColor,true); BackColor=Color.Transparent;
        }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            // The right and bottom edges land at Width-2 and Height-2, which keeps the antialiased
            // fill inside the client area.
            RectangleF rect=new RectangleF(1,1,Width-3,Height-3);
            using(GraphicsPath p=Ui.Round(rect,Height/2f))
            using(LinearGradientBrush b=new LinearGradientBrush(rect,Color.White,Color.FromArgb(232,255,248),90))e.Graphics.FillPath(b,p);
            // Worked layout for Height=40: the dot is 12 px wide at x=15.2, y=14; the lock is 20
            // px at x=40.8; the caption box starts at x=72 and is Width-78 wide, ending 6 px
            // before the right edge.
            float bulb=Height*.3f;
            Color c=Connected?Ui.MintBright:Color.FromArgb(155,100,15);
            using(SolidBrush b=new SolidBrush(c))e.Graphics.FillEllipse(b,Height*.38f,(Height-bulb)/2f,bulb,bulb);
            Ui.Symbol(e.Graphics,"lock",new RectangleF(Height*1.02f,Height*.22f,Height*.5f,Height*.5f),Ui.PrimaryLast,4);
            Ui.Text(e.Graphics,Caption,Font,new Rectangle((int)(Height*1.8f),0,Width-(int)(Height*1.96f),Height),Ui.PrimaryLast,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        }
    }
    /// <summary>
    /// Button with three paint modes, chosen in OnPaint in this order: Navigation, DashboardAction,
    /// then a default rounded button that is either Primary (gradient) or secondary (outline). The
    /// hovering and pressed flags come from mouse and keyboard events and only change colours and
    /// fills.
    /// </summary>
    internal sealed class TechButton : Button {
        internal bool Primary=true;
        internal string Symbol=string.Empty;
        internal bool AccentBorder;
        internal bool Arrow;
        internal bool Navigation;
        /// <summary>
        /// Loaded lazily on the first navigation paint and cached once non-null. A later change to
        /// Symbol therefore does not swap the image, and a null result is retried on every paint.
        /// </summary>
        private Image navigationArtwork;
        internal bool SupportPointer;
        /// <summary>
        /// Drives the pointer pulse: sin(PulseFrame·π/12) repeats every 24 frames.
        /// </summary>
        internal int PulseFrame;
        internal bool DashboardAction;
        private bool hovering,pressed;
        internal TechButton() {
            // With Opaque set, the framework skips background painting, so OnPaint calls
            // OnPaintBackground itself. The two double-buffer styles keep that two-step draw from
            // flickering.
            SetStyle(ControlStyles.UserPaint|ControlStyles.Opaque|ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor|
             ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;
            Cursor=Cursors.Hand;ForeColor=Ui.Ink;BackColor=Color.Transparent;Font=new Font("Segoe UI",10,FontStyle.Bold);
        }
        /// <summary>
        /// Fakes transparency by drawing the parent into this button's graphics before the button
        /// draws itself. With no parent it falls back to a flat Ui.Surface fill.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            if(Parent==null) {
                using(SolidBrush b=new SolidBrush(Ui.Surface))e.Graphics.FillRectangle(b,e.ClipRectangle);
                return;
            }
            GraphicsState state=e.Graphics.Save();
            try {
                // Shifting by -Left,-Top lines up parent coordinates with this control. Example: a
                // button at (100,20) with clip (0,0,50,30) asks the parent to paint
                // (100,20,50,30). The finally block restores the transform even if the parent's
                // paint throws, so the shift never leaks into the button's own drawing.
                e.Graphics.TranslateTransform(-Left,-Top);
                Rectangle clip=e.ClipRectangle;clip.Offset(Left,Top);
                PaintEventArgs pe=new PaintEventArgs(e.Graphics,clip);
                // Paints the parent's background and then its own Paint output, so custom-drawn
                // parent content shows through. The parent's other child controls are not drawn
                // here.
                InvokePaintBackground(Parent,pe);InvokePaint(Parent,pe);
            } finally { e.Graphics.Restore(state); }
        }
        protected override void OnMouseEnter(EventArgs e) { hovering=true;Invalidate();base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears pressed as well, so dragging out with the button held does not leave the
        /// pressed look behind.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hovering=pressed=false;Invalidate();base.OnMouseLeave(e); }
        /// <summary>
        /// Only a left press on an enabled button counts as pressed, but every press still
        /// repaints.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if(e.Button==MouseButtons.Left&&Enabled)pressed=true;Invalidate();base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed=false;Invalidate();base.OnMouseUp(e); }
        protected override void OnKeyDown(KeyEventArgs e) { if(e.KeyCode==Keys.Space)pressed=true;Invalidate();base.OnKeyDown(e); }
        protected override void OnKeyUp(KeyEventArgs e) { pressed=false;Invalidate();base.OnKeyUp(e); }
        /// <summary>
        /// Disabling clears pressed so the button cannot stay drawn as pressed, and it drops the
        /// hand cursor.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { pressed=false;Cursor=Enabled?Cursors.Hand:Cursors.Default;Invalidate();base.OnEnabledChanged(e); }
        protected override void OnPaint(PaintEventArgs e) {
            OnPaintBackground(e);
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            if(Navigation) {
                PaintNavigation(e.Graphics);
                if(SupportPointer)PaintSupportPointer(e.Graphics);
                return;
            }
            if(DashboardAction) {
                PaintDashboardAction(e.Graphics);return;
            }
            // Inset is clamped to 2–5 px and radius has a floor of 5. Height=40 gives inset 2.8
            // and radius 9.6; Height=100 caps the inset at 5.
            float inset=Math.Max(2,Math.Min(5,Height*.07f));
            float radius=Math.Max(5,Height*.24f);
            RectangleF rect=new RectangleF(inset,inset,Width-inset*2-1,Height-inset*2-1);
            Ui.Neo(e.Graphics,rect,radius,true);
            using(GraphicsPath path=Ui.Round(rect,radius)) {
                if(Primary&&Enabled) {
                    // When pressed, both gradient stops are PrimaryLast, so the fill becomes
                    // solid.
                    using(LinearGradientBrush b=new LinearGradientBrush(rect,pressed?Ui.PrimaryLast:Ui.PrimaryFirst,Ui.PrimaryLast,0f))
                        e.Graphics.FillPath(b,path);
                    using(Pen gloss=new Pen(Color.FromArgb(95,Color.White)))e.Graphics.DrawPath(gloss,path);
                } else if(Enabled) {
                    // Secondary buttons draw no outline of their own unless hovered or
                    // AccentBorder is set.
                    if(hovering||AccentBorder)
                        using(Pen border=new Pen(Color.FromArgb(110,Ui.Cyan),1)) e.Graphics.DrawPath(border,path);
                }
                Color content=Enabled?(Primary?Ui.PrimaryInk:Ui.Ink):Ui.Muted;
                // Design layout values are in pixels for a 92 px primary or 73 px secondary
                // button. Height=46 on a primary gives scale 0.5.
                float scale=Height/(Primary?92f:73f);
                if(Primary&&Symbol.Length>0) {
                    Size textSize=TextRenderer.MeasureText(e.Graphics,Text,Font,new Size(Width,Height),
                        TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);
                    // Icon and text are centred together as one pair. Example: Width=300,
                    // Height=46, text 120 px wide gives icon 29.5, pair 163.5, left 68.25, and
                    // text starting at x=111.
                    float icon=59f*scale,pairWidth=textSize.Width+icon+28f*scale;
                    float left=(Width-pairWidth)/2;
                    Ui.Symbol(e.Graphics,Symbol,new RectangleF(left,(Height-icon)/2,icon,icon),content,2.0f);
                    Ui.Text(e.Graphics,Text,Font,new Rectangle((int)(left+icon+28*scale),0,textSize.Width+8,Height),content,
                        TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
                } else if(Symbol.Length>0) {
                    // Secondary layout at scale 1: icon at x 31–70, text box from x=99 to
                    // Width-43, and the optional chevron at x from Width-53 to Width-23.
                    Ui.Symbol(e.Graphics,Symbol,new RectangleF(31*scale,(Height-39*scale)/2,39*scale,39*scale),content,2.6f);
                    Ui.Text(e.Graphics,Text,Font,new Rectangle((int)(99f*scale),0,Width-(int)(142f*scale),Height),content,
                        TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
                    if(Arrow)Ui.Symbol(e.Graphics,"chevron",new RectangleF(Width-53f*scale,(Height-30f*scale)/2,30*scale,30*scale),Ui.Muted,3);
                } else Ui.Text(e.Graphics,Text,Font,ClientRectangle,content,
                    TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
                // The dotted focus ring is drawn 3 px inside the body, only when the window
                // reports that focus cues should be shown.
                if(Focused&&Enabled&&ShowFocusCues)
                    using(Pen focus=new Pen(Primary?Ui.PrimaryInk:Ui.Cyan,1)) {
                        focus.DashStyle=DashStyle.Dot;
                        using(GraphicsPath ring=Ui.Round(new RectangleF(inset+3,inset+3,Width-inset*2-7,
                            Height-inset*2-7),radius))e.Graphics.DrawPath(focus,ring);
                    }
            }
        }
        /// <summary>
        /// Tile-style action drawn against a 64 px design height. Two translucent Bezier waves are
        /// clipped to the rounded shape, and the clip is then restored so the border and text are
        /// not clipped.
        /// </summary>
        private void PaintDashboardAction(Graphics graphics) {
            float scale=Height/64f;RectangleF rect=new RectangleF(2,2,Width-5,Height-5);
            using(GraphicsPath path=Ui.Round(rect,18*scale)) {
                using(LinearGradientBrush b=new LinearGradientBrush(rect,Color.FromArgb(238,255,247),
                    Color.FromArgb(188,251,232),85))graphics.FillPath(b,path);
                GraphicsState state=graphics.Save();graphics.SetClip(path);
                using(GraphicsPath wave=new GraphicsPath()) {
                    // The curve runs from (0, 0.72H) to (0.42W, H) and closes along the bottom
                    // edge. The negative-y control point pulls it upward, and the clip trims
                    // whatever leaves the tile.
                    wave.AddBezier(0,Height*.72f,Width*.1f,-Height*.4f,Width*.21f,Height*.2f,Width*.42f,Height);
                    wave.AddLine(Width*.42f,Height,0,Height);wave.CloseFigure();
                    using(SolidBrush b=new SolidBrush(Color.FromArgb(45,98,224,201)))graphics.FillPath(b,wave);
                }
                using(GraphicsPath wave=new GraphicsPath()) {
                    wave.AddBezier(Width*.58f,Height,Width*.83f,Height*.2f,Width*.95f,-Height*.32f,Width,Height*.6f);
                    wave.AddLine(Width,Height*.6f,Width,Height);wave.CloseFigure();
                    using(SolidBrush b=new SolidBrush(Color.FromArgb(42,98,224,201)))graphics.FillPath(b,wave);
                }
                graphics.Restore(state);
                // The border turns Cyan only on hover while enabled; otherwise it is Success.
                using(Pen border=new Pen(hovering&&Enabled?Ui.Cyan:Ui.Success,1.2f))graphics.DrawPath(border,path);
            }
            Size measured=TextRenderer.MeasureText(graphics,Text,Font,new Size(Width,Height),
                TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);
            float icon=36*scale,gap=20*scale;
            // Centres icon, gap and text, but never starts closer than 12·scale to the edge.
            // Height=64, Width=240, text 150 gives left 17; text 200 would go negative, so left
            // becomes 12 and the text is ellipsized.
            float left=Math.Max(12*scale,(Width-measured.Width-icon-gap)/2);
            Ui.Symbol(graphics,Symbol,new RectangleF(left,(Height-icon)/2,icon,icon),Ui.Cyan,3);
            Ui.Text(graphics,Text,Font,new Rectangle((int)(left+icon+gap),0,Width-(int)(left+icon+gap+12*scale),Height),
                Ui.PrimaryLast,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            if(Focused&&Enabled&&ShowFocusCues)
                using(GraphicsPath focus=Ui.Round(new RectangleF(5,5,Width-11,Height-11),16*scale))
                using(Pen pen=new Pen(Ui.Cyan)){pen.DashStyle=DashStyle.Dot;graphics.DrawPath(pen,focus);}
        }
        /// <summary>
        /// Prefers the cached artwork stretched over the whole client area. Otherwise it draws a
        /// vector fallback on a 65 px design height: a highlighted pill on hover, press or
        /// AccentBorder, plus a left arc, a Success-coloured symbol and bold text when AccentBorder
        /// is set.
        /// </summary>
        private void PaintNavigation(Graphics graphics) {
            if(navigationArtwork==null)navigationArtwork=Ui.Asset("nav-"+Symbol+".png");
            if(navigationArtwork!=null) {
                graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(navigationArtwork,ClientRectangle);
                if(Focused&&Enabled&&ShowFocusCues)
                    using(GraphicsPath focus=Ui.Round(new RectangleF(3,3,Width-7,Height-7),Height*.19f))
                    using(Pen pen=new Pen(Ui.Cyan)){pen.DashStyle=DashStyle.Dot;graphics.DrawPath(pen,focus);}
                return;
            }
            float scale=Height/65f;RectangleF rect=new RectangleF(1,3,Width-3,Height-6);
            Color content=Enabled?Ui.Ink:Color.FromArgb(132,151,160);
            if(AccentBorder||hovering||pressed) {
                using(GraphicsPath path=Ui.Round(rect,13*scale)) {
                    using(LinearGradientBrush fill=new LinearGradientBrush(rect,
                        Color.FromArgb(208,250,232),Color.FromArgb(234,251,246),0f))graphics.FillPath(fill,path);
                    using(Pen glass=new Pen(Color.FromArgb(203,236,230)))graphics.DrawPath(glass,path);
                }
                if(AccentBorder) {
                    content=Ui.PrimaryLast;
                    // Start angle 90 with a 180° sweep draws the left half of a 26·scale-wide
                    // ellipse spanning the row height, giving a left-edge marker.
                    using(Pen focus=new Pen(Ui.Cyan,2)) graphics.DrawArc(focus,rect.X,rect.Y,26*scale,rect.Height,90,180);
                }
            }
            Ui.Symbol(graphics,Symbol,new RectangleF(20*scale,20*scale,27*scale,27*scale),
                AccentBorder?Ui.Success:content,4);
            // The font is built per paint because its weight depends on AccentBorder, and it is
            // disposed right after drawing.
            using(Font navigationFont=new Font(Font.FontFamily,Font.Size,AccentBorder?FontStyle.Bold:FontStyle.Regular,Font.Unit))
                Ui.Text(graphics,Text,navigationFont,
                new Rectangle((int)(67*scale),0,Width-(int)(80*scale),Height),content,
                TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            if(Focused&&Enabled&&ShowFocusCues)
                using(GraphicsPath focus=Ui.Round(new RectangleF(3,3,Width-7,Height-7),12*scale))
                using(Pen pen=new Pen(Ui.Cyan)) {
                    pen.DashStyle=DashStyle.Dot;graphics.DrawPath(pen,focus);
                }
        }
        /// <summary>
        /// Drawn after PaintNavigation, on top of it. Pulse maps the sine to 0..1; PulseFrame 6
        /// gives 1 (27·scale font, 2·scale further left) and 18 gives 0 (23·scale font).
        /// </summary>
        private void PaintSupportPointer(Graphics graphics) {
            float pulse=(float)((Math.Sin(PulseFrame*Math.PI/12)+1)/2);
            float scale=Height/65f;
            using(Font pointer=new Font("Segoe UI Emoji",(23+4*pulse)*scale,FontStyle.Regular,GraphicsUnit.Pixel))
                Ui.Text(graphics,"👈",pointer,new Rectangle((int)(Width-47*scale-2*pulse*scale),0,
                    (int)(40*scale),Height),Ui.Ink,TextFormatFlags.HorizontalCenter|
                    TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Releases the cached navigation image along with the button.
        /// </summary>
        protected override void Dispose(bool disposing) { if(disposing && navigationArtwork!=null) navigationArtwork.Dispose(); base.Dispose(disposing); }
    }
    /// <summary>
    /// Panel with a vertical gradient, a decoration image placed from a 278×944 design, and a
    /// one-pixel divider on its right edge.
    /// </summary>
    internal sealed class WorkspaceSidebar : Panel {
        private readonly Image decoration=Ui.Asset("sidebar-printer.png");
        internal WorkspaceSidebar() { DoubleBuffered=true; BackColor=Ui.Surface; SetStyle(ControlStyles.ResizeRedraw,true); }
        protected override void OnPaint(PaintEventArgs e) {
            using(LinearGradientBrush b=new LinearGradientBrush(ClientRectangle,Color.White,Color.FromArgb(246,253,255),80))
                e.Graphics.FillRectangle(b,ClientRectangle);
            if(decoration!=null)
                e.Graphics.DrawImage(decoration,new RectangleF(Width/278f,Height*700/944f,
                    Width*277/278f,Height*176/944f));
            using(Pen divider=new Pen(Ui.Border))
                e.Graphics.DrawLine(divider,Width-1,0,Width-1,Height);
            // Runs after the custom drawing, so Paint handlers draw on top of it.
            base.OnPaint(e);
        }
        protected override void Dispose(bool disposing) {
            if(disposing && decoration!=null) decoration.Dispose();
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// Draws a phase symbol that moves only while running. reset spins 9° per frame (a full turn
    /// every 40 frames), detect sways ±8% of width, print bobs ±6% of height, and read adds a scan
    /// line. Save/Restore keeps the transforms local to this call.
    /// </summary>
    internal static class StageMotion {
        internal static void Draw(Graphics graphics,string phase,RectangleF box,Color color,int frame,bool running) {
            GraphicsState state=graphics.Save();
            // sin(frame·π/20) repeats every 40 frames and ranges -1..1.
            float move=(float)Math.Sin(frame*Math.PI/20.0);
            if(running && phase=="reset") {
                // The origin moves to the box centre and the box is redefined around it, so the
                // symbol spins in place instead of orbiting the corner.
                graphics.TranslateTransform(box.X+box.Width/2,box.Y+box.Height/2);
                graphics.RotateTransform(frame*9);
                box=new RectangleF(-box.Width/2,-box.Height/2,box.Width,box.Height);
            } else if(running && phase=="detect") {
                box.Offset(move*box.Width*0.08f,0);
            } else if(running && phase=="print") {
                box.Offset(0,move*box.Height*0.06f);
            }
            // done maps to the verify symbol and error to close; every other phase name is passed
            // through as the symbol name.
            Ui.Symbol(graphics,phase=="done"?"verify":(phase=="error"?"close":phase),box,color,4.3f);
            // The scan line sweeps from 25% to about 73% of the box height over 30 frames and then
            // jumps back. Frame 15 puts it at 50%.
            if(running && phase=="read")
                using(Pen scan=new Pen(color,2))graphics.DrawLine(scan,box.X+box.Width*0.2f,
                    box.Y+box.Height*(0.25f+(frame%30)/60f),box.Right-box.Width*0.2f,
                    box.Y+box.Height*(0.25f+(frame%30)/60f));
            graphics.Restore(state);
        }
    }
    /// <summary>
    /// Rounded progress bar. Value clamps, repaints and notifies accessibility clients. Running and
    /// Frame add a glow band that sweeps across the filled part.
    /// </summary>
    internal sealed class TechProgress : Control {
        private int value;
        internal bool Running;
        internal int Frame;
        internal TechProgress() {
            DoubleBuffered=true;SetStyle(ControlStyles.SupportsTransparentBackColor,true);
            BackColor=Color.Transparent;
            AccessibleRole=AccessibleRole.ProgressBar;
            AccessibleName="Progresso confirmado da etapa";
        }
        internal int Value {
            get { return value; }
            set {
                // Out-of-range input is clamped: -5 becomes 0 and 150 becomes 100. An unchanged
                // result returns early, with no repaint or notification.
                int next=Math.Max(0,Math.Min(100,value));
                if(this.value==next)return;
                this.value=next;AccessibleDescription=next+"% confirmado";Invalidate();
                // The updated description plus the ValueChange event let assistive tools announce
                // the new percentage.
                AccessibilityNotifyClients(AccessibleEvents.ValueChange,-1);
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            RectangleF body=new RectangleF(2,2,Width-5,Height-5);
            Ui.Neo(e.Graphics,body,Height/2f,true);
            if(value>0) {
                // Fill is at least 1 px, so the rounded path never gets zero width. Body width 195
                // at value 40 gives 78.
                float fill=Math.Max(1,body.Width*value/100f);
                using(GraphicsPath path=Ui.Round(new RectangleF(body.X,body.Y,fill,body.Height),Height/2f))
                using(LinearGradientBrush gradient=new LinearGradientBrush(ClientRectangle,
                    Ui.PrimaryFirst,Ui.PrimaryLast,0f)) {
                    e.Graphics.FillPath(gradient,path);
                    if(Running) {
                        GraphicsState state=e.Graphics.Save();e.Graphics.SetClip(path);
                        // The glow crosses the fill once every 60 frames and is 12% of the fill
                        // wide, minimum 3 px. Fill 78 at Frame 30 starts it 39 px in; the clip
                        // keeps it inside the rounded fill.
                        float x=body.X+fill*(Frame%60)/60f;
                        using(SolidBrush glow=new SolidBrush(Color.FromArgb(85,Color.White)))
                            e.Graphics.FillRectangle(glow,x,body.Y,Math.Max(3,fill*0.12f),body.Height);
                        e.Graphics.Restore(state);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Round 112×112 stage badge with a soft outer disc and an inner disc that turns red for error.
    /// It draws the animated symbol through StageMotion and a spinning arc while Running; the ready
    /// phase shows the print symbol.
    /// </summary>
    internal sealed class StageIcon : Control {
        internal string Phase="ready";
        internal bool Running;
        internal int Frame;
        internal StageIcon() { DoubleBuffered=true;Size=new Size(112,112);SetStyle(ControlStyles.SupportsTransparentBackColor,true);BackColor=Color.Transparent; }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            using(LinearGradientBrush backdrop=new LinearGradientBrush(ClientRectangle,
                Color.FromArgb(211,255,240),Color.FromArgb(197,250,240),90))
                e.Graphics.FillEllipse(backdrop,2,2,Width-5,Height-5);
            RectangleF box=new RectangleF(Width*.15f,Height*.15f,Width*.7f,Height*.7f);
            using(LinearGradientBrush b=new LinearGradientBrush(box,Phase=="error"?Color.IndianRed:Color.FromArgb(35,220,174),
                Phase=="error"?Color.Firebrick:Color.FromArgb(0,85,95),90)) e.Graphics.FillEllipse(b,box);
            using(Pen p=new Pen(Color.White))e.Graphics.DrawEllipse(p,box);
            StageMotion.Draw(e.Graphics,Phase=="ready"?"print":Phase,new RectangleF(Width*.27f,Height*.27f,Width*.46f,Height*.46f),Color.White,Frame,Running);
            // Pen width is 2.5% of width with a floor of 2 (2.8 at 112 px). The 85° arc advances
            // 9° per frame.
            if(Running) using(Pen p=new Pen(Ui.Success,Math.Max(2,Width*.025f)))e.Graphics.DrawArc(p,Width*.06f,Height*.06f,Width*.88f,Height*.88f,Frame*9,85);
        }
    }
    /// <summary>
    /// Five-step progress strip. Value decides which steps are confirmed, Phase picks the current
    /// step, and Failed marks that current step as an error.
    /// </summary>
    internal sealed class StageStrip : Control {
        internal int Value,Frame;
        internal bool Running,Trial,Failed;
        internal string Phase="ready";
        internal StageStrip() { DoubleBuffered=true;SetStyle(ControlStyles.SupportsTransparentBackColor,true);BackColor=Color.Transparent; }
        /// <summary>
        /// Step i is confirmed once Value reaches its threshold. Value 70 confirms steps 0–2 (18,
        /// 35, 65) but not step 3 (90); an index outside 0–4 returns false.
        /// </summary>
        internal bool Confirmed(int index) { int[] marks=new int[]{18,35,65,90,100};return index>=0&&index<marks.Length&&Value>=marks[index]; }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            string[] ids=new string[]{"detect","read","reset","verify","print"};
            string[] labels=new string[]{"Detectar","Ler","Resetar","Testar","Imprimir"};
            int count=5;
            // A Phase not in ids, such as the default ready, gives -1, so no step is current.
            int active=Array.IndexOf(ids,Phase);
            float slot=(float)Width/count;
            float scale=Height/93f;
            // Sizes come from a 93 px design height: a 47 px circle centred 31 px down.
            float diameter=47*scale,lineY=31*scale;
            for(int i=0;i<count;i++) {
                float center=slot*(i+0.5f);
                // A confirmed step is never current even when it matches Phase, and a step can
                // only be bad while it is current.
                bool ok=Confirmed(i),current=i==active&&!ok,bad=current&&Failed;
                // Colour priority: failed, then current, then confirmed, then muted.
                Color mark=bad?Color.Firebrick:(current?Ui.Success:(ok?Ui.Cyan:Ui.Muted));
                // Connectors join neighbouring circles, stopping 0.85 diameter from each centre.
                // Width 500 and Height 93 give a 100 px slot with a line from centre+40 to
                // centre+60, cyan once this step is confirmed.
                if(i<count-1) using(Pen p=new Pen(ok?Ui.Cyan:Ui.Border,1.4f)) e.Graphics.DrawLine(p,center+diameter*0.85f,lineY,center+slot-diameter*0.85f,lineY);
                if(current)using(SolidBrush soft=new SolidBrush(Color.FromArgb(216,255,238)))
                    e.Graphics.FillEllipse(soft,center-diameter*.66f,lineY-diameter*.66f,
                        diameter*1.32f,diameter*1.32f);
                RectangleF rect=new RectangleF(center-diameter/2,lineY-diameter/2,diameter,diameter);
                using(LinearGradientBrush b=new LinearGradientBrush(rect,current?mark:Color.White,current?mark:Color.FromArgb(244,247,249),90))e.Graphics.FillEllipse(b,rect);
                using(Pen p=new Pen(current?Color.White:Ui.Border))e.Graphics.DrawEllipse(p,rect);
                // Shows error, done or the step's own symbol; only the current step animates, and
                // only while Running.
                StageMotion.Draw(e.Graphics,bad?"error":(ok?"done":ids[i]),
                    new RectangleF(center-diameter*.24f,lineY-diameter*.24f,diameter*.48f,diameter*.48f),
                    current?Color.White:mark,Frame,current&&Running);
                if(current&&Running)
                    using(Pen spinner=new Pen(mark,2f))
                        e.Graphics.DrawArc(spinner,center-diameter*.6f,lineY-diameter*.6f,diameter*1.2f,
                            diameter*1.2f,Frame*9,75);
                // Label prefix is a check for confirmed, ! for failed, otherwise the step number.
                // It is centred in the step's slot just below the circle.
                Ui.Text(e.Graphics,(ok?"✓ ":(bad?"! ":(i+1)+" "))+labels[i],Font,new Rectangle((int)(slot*i),
                    (int)(lineY+diameter*.6f),(int)slot,(int)(33*scale)),mark,
                    TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            }
        }
    }
}
