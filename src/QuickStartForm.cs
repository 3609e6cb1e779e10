/*
 * Borderless modal dialog listing four setup steps, each with a Show button that stores the step
 * number in SelectedStep and closes with DialogResult.OK so the caller can point at the matching
 * launcher control. Labels switch between English and Russian by FeatureLanguage.IsEnglish, while
 * the row panels, number badges and frame are painted in OnPaintBackground over a bitmap taken
 * from an embedded resource. With no title bar, left presses in the top 82 pixels of the form or
 * on the title label drag the window. CheckSteps counts the Show buttons as a self-check.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GhostSentinel
{
    internal class QuickStartForm : Form
    {
        /// <summary>
        /// Copy of the embedded background, kept for the form's lifetime and freed in Dispose.
        /// </summary>
        private readonly Image artwork;
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wparam, IntPtr lparam);
        /// <summary>
        /// Done and × close without setting it, so it stays 0 unless a Show button was pressed.
        /// </summary>
        internal int SelectedStep { get; private set; }
        internal QuickStartForm()
        {
            Text = "GhostSentinel · Quick start"; ClientSize = new Size(740, 540); FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; DoubleBuffered = true;
            BackColor = Color.FromArgb(6, 23, 34); Font = new Font("Segoe UI", 10F);
            // Copying into a new Bitmap lets the stream close here; an image from Image.FromStream
            // needs its stream kept open for its whole lifetime.
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("background.png"))
            using (var source = Image.FromStream(resource)) artwork = new Bitmap(source);
            bool en = FeatureLanguage.IsEnglish;
            var title = new Label { Text = en ? "START PLAYING IN FOUR STEPS" : "НАЧНИ ИГРАТЬ ЗА ЧЕТЫРЕ ШАГА", Left = 28, Top = 15, Width = 610, Height = 31, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F), BackColor = Color.Transparent };
            // The title label covers part of the header, so it gets the drag handler too;
            // otherwise presses on its text would not move the window.
            Controls.Add(title); title.MouseDown += new MouseEventHandler(DragHeader);
            Controls.Add(new Label { Text = en ? "Choose a step to highlight its button in the launcher." : "Нажми «Показать», чтобы перейти к нужной кнопке лаунчера.", Left = 31, Top = 52, Width = 645, Height = 25, ForeColor = Color.FromArgb(175, 211, 225), BackColor = Color.Transparent });
            var headings = en ? new[]{"Choose game folder","Activate license","Install your patch","Play"} : new[]{"Выбери папку игры","Активируй лицензию","Установи патч","Играй"};
            var texts = en ? new[]{"Click Choose folder and select your existing IXROVEL Old client.","Enter your key and click Activate. If already active, continue.","Click Install / verify. The launcher downloads the patch itself.","Click Play to start the protected game client."} : new[]{"Нажми «Выбрать папку» и укажи существующий клиент IXROVEL Old.","Введи ключ и нажми «Активировать». Если уже активна — дальше.","Нажми «Установить / проверить». Лаунчер сам скачает патч.","Нажми «Играть», чтобы запустить защищённый клиент."};
            for (int i = 0; i < 4; i++)
            {
                // step is a fresh local each pass so every Click delegate keeps its own number;
                // capturing i would give 4 to all buttons. Rows are 91 px apart: step 1 at 95,
                // step 4 at 368.
                int step = i + 1; int top = 95 + i * 91;
                Controls.Add(new Label { Text = headings[i], Left = 112, Top = top + 9, Width = 445, Height = 27, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13F), BackColor = Color.Transparent });
                Controls.Add(new Label { Text = texts[i], Left = 113, Top = top + 40, Width = 455, Height = 34, ForeColor = Color.FromArgb(195, 222, 233), Font = new Font("Segoe UI", 9F), BackColor = Color.Transparent });
                // The caller reads SelectedStep after ShowDialog returns OK.
                var open = new GhostFlatButton{Text=en?"Show":"Показать"}; open.SetBounds(588, top+21, 105, 38); open.Click += delegate { SelectedStep=step; DialogResult=DialogResult.OK; Close(); }; Controls.Add(open);
            }
            // The guide opens as a nested modal over this dialog without closing it.
            var guide = new GhostFlatButton{Text=en?"Illustrated guide":"Подробный гайд"}; guide.SetBounds(28, 478, 166, 42); guide.Click += delegate { using (var detail=new GuideDetailForm()) detail.ShowDialog(this); }; Controls.Add(guide);
            var done = new GhostFlatButton{Text=en?"Done":"Готово",IsPrimary=true}; done.SetBounds(585, 478, 120, 42); done.Click += delegate { Close(); }; Controls.Add(done);
            var close = new GhostButton{Text="×",BackColor=Color.FromArgb(14,53,72)}; close.SetBounds(692,15,30,30); close.Click += delegate { Close(); }; Controls.Add(close);
            // Only the form surface and the title label drag; presses on other labels and buttons
            // do not.
            MouseDown += new MouseEventHandler(DragHeader);
        }
        internal void CheckSteps()
        {
            int count = 0;
            // Matches on button text in either language, so renaming the Show label breaks this
            // check.
            foreach (Control control in Controls) if (control is GhostFlatButton && (control.Text=="Показать" || control.Text=="Show")) count++;
            if (count != 4) throw new Exception("Quick-start guide is missing a step");
        }
        private void DragHeader(object sender, MouseEventArgs e)
        {
            // 82 matches the header band painted in OnPaintBackground; e.Y is relative to the
            // sender, and the title label lies fully inside that band.
            if (e.Button == MouseButtons.Left && e.Y < 82)
            {
                // Releasing capture and then sending this message to the form's own handle is the
                // usual Win32 way to let the system move a window as if its caption were dragged.
                ReleaseCapture();
                SendMessage(Handle, 0x00A1, new IntPtr(2), IntPtr.Zero);
            }
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e); var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawImage(artwork, new Rectangle(0,0,740,540));
            // Angle 0 makes a horizontal gradient, alpha 247 on the left fading to 167 on the
            // right, so the artwork shows more to the right.
            using (var overlay = new LinearGradientBrush(new Rectangle(0,0,740,540), Color.FromArgb(247,3,18,29), Color.FromArgb(167,4,22,34), 0F)) g.FillRectangle(overlay, ClientRectangle);
            using (var header = new SolidBrush(Color.FromArgb(230,4,22,35))) g.FillRectangle(header,0,0,740,82);
            using (var footer = new SolidBrush(Color.FromArgb(225,3,17,28))) g.FillRectangle(footer,0,468,740,72);
            using (var edge = new Pen(Color.FromArgb(88,185,211))) g.DrawRectangle(edge,0,0,739,539);
            // Drawn before the rows so the row panels and badges paint over it.
            using (var rail = new Pen(Color.FromArgb(83,188,216),2)) g.DrawLine(rail,69,141,69,414);
            for (int i=0;i<4;i++)
            {
                // Panels start 5 px above each label block (90 vs 95) with the same 91 px pitch,
                // so row 4 spans 363 to 445, above the footer at 468.
                var row = new Rectangle(25,90+i*91,690,82);
                using (var path=GhostShape.Round(row,11)) { using(var brush=new SolidBrush(Color.FromArgb(173,8,39,55))) g.FillPath(brush,path); using(var pen=new Pen(Color.FromArgb(66,126,150))) g.DrawPath(pen,path); }
                using (var badge=new LinearGradientBrush(new Rectangle(48,108+i*91,42,42),Color.FromArgb(35,145,184),Color.FromArgb(8,50,73),90F)) g.FillEllipse(badge,48,108+i*91,42,42);
                using (var border=new Pen(Color.FromArgb(212,178,101),2)) g.DrawEllipse(border,48,108+i*91,42,42);
                // The text box is shifted one pixel right and down from the ellipse so the digit
                // sits inside the border.
                using (var font=new Font("Georgia",17F,FontStyle.Bold)) TextRenderer.DrawText(g,(i+1).ToString(),font,new Rectangle(49,109+i*91,42,40),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            }
        }
        /// <summary>
        /// artwork is freed only on explicit disposal, not on the finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) artwork.Dispose(); base.Dispose(disposing); }
    }
}
