/*
 * Builds a fixed 900×640 borderless dialog that shows an embedded poster image, scaled into a
 * picture box below a painted header strip. Both the Close button and the × button close it. All
 * texts are picked once from FeatureLanguage.IsEnglish in the constructor. The form owns the
 * poster bitmap and frees it in Dispose, and HasPoster reports whether the resource was found.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace GhostSentinel
{
    /// <summary>
    /// Borderless "Подробный гайд" dialog of QuickStartForm: the embedded guide poster, closed with
    /// Close, × or Esc.
    /// </summary>
    internal class GuideDetailForm : Form
    {
        /// <summary>
        /// Stays null when the manifest resource "guide-poster.png" is absent, and the picture box
        /// then shows nothing.
        /// </summary>
        private readonly Image poster;
        /// <summary>
        /// True when the embedded poster loaded; --self-test requires it.
        /// </summary>
        internal bool HasPoster { get { return poster != null; } }
        internal GuideDetailForm()
        {
            // Read once, so the texts do not follow a language change made while the dialog is
            // open.
            bool en = FeatureLanguage.IsEnglish;
            // OnPaintBackground hardcodes the same 900×640 size, so a change here must be matched
            // there.
            Text = en ? "GhostSentinel · Illustrated guide" : "GhostSentinel · Подробный гайд"; ClientSize = new Size(900, 640); FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; DoubleBuffered = true;
            BackColor = Color.FromArgb(6, 23, 34); Font = new Font("Segoe UI", 10F);
            // As in QuickStartForm, the decoded image is copied so the resource stream can be
            // disposed here.
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("guide-poster.png"))
                if (resource != null) using (var source = Image.FromStream(resource)) poster = new Bitmap(source);
            Controls.Add(new Label { Text = en ? "ILLUSTRATED GUIDE" : "ПОДРОБНЫЙ ГАЙД", Left = 28, Top = 15, Width = 610, Height = 31, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 16F), BackColor = Color.Transparent });
            // Spans rows 62 to 562, between the 56-pixel header and the buttons, which start at
            // 580.
            Controls.Add(new PictureBox { Image = poster, SizeMode = PictureBoxSizeMode.Zoom, Left = 28, Top = 62, Width = 844, Height = 500, BackColor = Color.Transparent });
            // Setting CancelButton makes Esc click this button, which closes the form.
            var done = new GhostFlatButton { Text = en ? "Close" : "Закрыть", IsPrimary = true }; done.SetBounds(752, 580, 120, 42); done.Click += delegate { Close(); }; Controls.Add(done); CancelButton = done;
            var close = new GhostButton { Text = "×", BackColor = Color.FromArgb(14, 53, 72) }; close.SetBounds(852, 15, 30, 30); close.Click += delegate { Close(); }; Controls.Add(close);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            // The semi-transparent band is drawn over the base background on every paint, behind
            // the header label.
            using (var header = new SolidBrush(Color.FromArgb(230, 4, 22, 35))) e.Graphics.FillRectangle(header, 0, 0, 900, 56);
            // Uses 899×639 because a one-pixel pen outline covers width plus one pixels, which
            // keeps the right and bottom edges inside the client area.
            using (var edge = new Pen(Color.FromArgb(88, 185, 211))) e.Graphics.DrawRectangle(edge, 0, 0, 899, 639);
        }
        protected override void Dispose(bool disposing) { if (disposing && poster != null) poster.Dispose(); base.Dispose(disposing); }
    }
}
