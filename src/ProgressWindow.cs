/*
 * Builds a fixed-size, centered dialog with a label above a progress bar; callers set the text and
 * progress through the public label and progressBar fields, since the form never changes them
 * itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace torneTec.ConfigurationDesk.ApplicationDataExporter
{
    /// <summary>
    /// Shows what the exporter is doing: a text and a progress bar.
    /// </summary>
    public class ProgressWindow : Form
    {
        public ProgressBar progressBar;
        public Label label;

        public ProgressWindow()
        {
            this.label = new Label();
            this.progressBar = new ProgressBar();
            this.SuspendLayout();

            this.label.Location = new Point(12, 12);
            this.label.Size = new Size(360, 23);

            this.progressBar.Location = new Point(12, 41);
            this.progressBar.Size = new Size(360, 23);

            // The size leaves a 12-pixel margin around the controls: 12 + 360 + 12 = 384 wide, and
            // the bar's bottom at 41 + 23 = 64, plus 12, gives 76 high.
            this.ClientSize = new Size(384, 76);
            this.Controls.Add(this.label);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = Properties.Resources.ExceptionMessageBoxCaption;
            this.ResumeLayout(false);
        }
    }
}
