/*
 * A list row that shows one queue section in two views stacked in the same space: a short summary
 * panel (panelMaster) and a taller details panel (panelDetails), toggled by visibility. Each
 * property setter stores its value in a field, then pushes it to the matching controls of both
 * views through the UpdateStatus_ helpers. Each helper re-invokes itself on the UI thread when
 * called from another thread. Status picks the icon and decides whether the progress bar and the
 * counter box show, and Progress only reaches the bar while it is visible. Opening details raises
 * OnMaximum and doubles Height; closing them, by link or by Minimize, halves it again.
 */
using RENVITIX.Common.Model;
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace DUSConsole.View
{
    public partial class ucListMin : UserControl
    {
        /// <summary>
        /// Backing fields for the public properties. The counter and progress helpers read min, max
        /// and progress from these fields rather than from their own arguments, so each setter
        /// assigns its field before calling a helper.
        /// </summary>
        private String title;
        private String message;
        private QueueSectionStatus status;
        private Double progress;
        private Int32 min;
        private Int32 max;
        private String documentUrl;
        private String productDescription;

        /// <summary>
        /// Raised when the details link is clicked, before the row switches views; the event args
        /// carry this control's Name.
        /// </summary>
        public event MyEventHandler OnMaximum;

        /// <summary>
        /// Only stored and returned through IsRowMin; setting it does not change any control.
        /// </summary>
        bool isRowMin;


        public String ProductDescription
        {
            get
            {
                return this.productDescription;
            }
            set
            {
                // Both product labels get the same text, so either view shows the current
                // description.
                this.productDescription = value;
                UpdateStatus_labelProduct(this.productDescription);
                UpdateStatus_labelProductMaster(this.productDescription);
            }
        }

        public String DocumentUrl
        {
            get
            {
                return this.documentUrl;
            }
            set
            {
                // Both doc links store the URL in Tag in either branch, because their click
                // handlers read it from there. A null or empty URL hides both links, so neither
                // handler can be clicked with no address.
                this.documentUrl = value;
                
                if (String.IsNullOrEmpty(this.documentUrl))
                {
                    this.linkLabelDoc.Visible = false;
                    this.linkLabelDoc.Tag = this.documentUrl;

                    this.linkLabelDocMaster.Visible = false;
                    this.linkLabelDocMaster.Tag = this.documentUrl;
                }
                else
                {

                    this.linkLabelDoc.Visible = true;
                    this.linkLabelDoc.Tag = this.documentUrl;

                    this.linkLabelDocMaster.Visible = true;
                    this.linkLabelDocMaster.Tag = this.documentUrl;
                }

            }
        }

        public Int32 Min
        {
            get
            {
                return this.min;
            }
            set
            {
                // Min and Max both rebuild the counter text as "min di max"; for example, Min 3
                // with Max 5 shows "3 di 5".
                this.min = value;
                UpdateStatus_textBox1(true);
            }
        }

        public Int32 Max
        {
            get
            {
                return this.max;
            }
            set
            {
                this.max = value;
                UpdateStatus_textBox1(true);
            }
        }

        public Double Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                // The value must lie within the bar's range, which is the ProgressBar default of 0
                // to 100 here. It is rounded by Convert.ToInt32 to the nearest integer, with ties
                // going to the even one, so 42.5 gives 42 and 43.5 gives 44.
                this.progress = value;
                UpdateStatus_progressBar1(this.progress);
            }
        }

        public String Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
                // The message is shown in the HTML panel of the details view, so any markup in it
                // is rendered, not printed.
                UpdateStatus_richTextBox1(this.message);
            }
        }

        public String Title
        {
            get
            {
                return this.title;
            }
            set
            {
                // The title goes to both views' labels, like the product description.
                this.title = value;
                UpdateStatus_labelTitle(this.title);
                UpdateStatus_labelTitleMaster(this.title);
            }
        }

        public bool IsRowMin
        {
            get
            {
                return this.isRowMin;
            }
            set
            {
                this.isRowMin = value;
            }
        }

        public QueueSectionStatus Status
        {
            get
            {
                return this.status;
            }
            set
            {
                // Error, Finished, Queued and Processing hide the progress bar and leave the
                // counter as it was; Processing reuses the Queued icon. Working and Info hide the
                // counter and show the bar. Showing the bar does not apply the stored progress, so
                // a Progress set while the bar was hidden appears only when Progress is set again.
                // A value not listed here is stored without touching any control.
                this.status = value;
                switch (this.status)
                {
                    case QueueSectionStatus.Error:
                        UpdateStatus_pictureBox1(Properties.Resources.package_error);
                        UpdateStatus_pictureBox1Master(Properties.Resources.package_error);
                        UpdateStatus_progressBar1(false);
                        break;
                    case QueueSectionStatus.Finished:
                        UpdateStatus_pictureBox1(Properties.Resources.package_ok);
                        UpdateStatus_pictureBox1Master(Properties.Resources.package_ok);
                        UpdateStatus_progressBar1(false);
                        break;
                    case QueueSectionStatus.Queued:
                        UpdateStatus_pictureBox1(Properties.Resources.package_waiting);
                        UpdateStatus_pictureBox1Master(Properties.Resources.package_waiting);
                        UpdateStatus_progressBar1(false);
                        break;
                    case QueueSectionStatus.Processing:
                        UpdateStatus_pictureBox1(Properties.Resources.package_waiting);
                        UpdateStatus_pictureBox1Master(Properties.Resources.package_waiting);
                        UpdateStatus_progressBar1(false);
                        break;
                    case QueueSectionStatus.Working:
                        UpdateStatus_textBox1(false);
                        UpdateStatus_progressBar1(true);
                        UpdateStatus_pictureBox1(Properties.Resources.package_download);
                        UpdateStatus_pictureBox1Master(Properties.Resources.package_download);
                        break;
                    case QueueSectionStatus.Info:
                        UpdateStatus_textBox1(false);
                        UpdateStatus_progressBar1(true);
                        UpdateStatus_pictureBox1(Properties.Resources.information);
                        UpdateStatus_pictureBox1Master(Properties.Resources.information);
                        break;
                    default:
                        break;
                }
            }
        }

        public ucListMin()
        {
            InitializeComponent();
    }

        #region private void UpdateStatus()
        /// <summary>
        /// Every helper in this region follows the same pattern. Off the UI thread, Invoke runs
        /// this same method with the same argument on the control's thread, where the second pass
        /// takes the else branch. Invoke waits, so the caller blocks until the control is updated.
        /// </summary>
        private void UpdateStatus_pictureBox1(Image value)
        {
            if (this.pictureBox1.InvokeRequired)
            {
                this.pictureBox1.Invoke(new Action<Image>(this.UpdateStatus_pictureBox1), value);
            }
            else
            {
                this.pictureBox1.Image = value;
            }
        }

        private void UpdateStatus_pictureBox1Master(Image value)
        {
            if (this.pictureBox1Master.InvokeRequired)
            {
                this.pictureBox1Master.Invoke(new Action<Image>(this.UpdateStatus_pictureBox1Master), value);
            }
            else
            {
                this.pictureBox1Master.Image = value;
            }
        }

        /// <summary>
        /// This overload is chosen by the Progress setter, which passes a Double; the Boolean
        /// overload below handles visibility.
        /// </summary>
        private void UpdateStatus_progressBar1(Double value)
        {
            if (this.progressBar1.InvokeRequired)
            {
                this.progressBar1.Invoke(new Action<Double>(this.UpdateStatus_progressBar1), value);
            }
            else
            {
                // A hidden bar is skipped, and the value is taken from the field, not the
                // parameter.
                if (this.progressBar1.Visible)
                    this.progressBar1.Value = Convert.ToInt32(this.progress);
            }
        }

        /// <summary>
        /// This overload is chosen by the Status setter, which passes true or false.
        /// </summary>
        private void UpdateStatus_progressBar1(Boolean value)
        {
            if (this.progressBar1.InvokeRequired)
            {
                this.progressBar1.Invoke(new Action<Boolean>(this.UpdateStatus_progressBar1), value);
            }
            else
            {
                this.progressBar1.Visible = value;
            }
        }

        private void UpdateStatus_richTextBox1(String value)
        {
            if (this.htmlLabel1.InvokeRequired)
            {
                this.htmlLabel1.Invoke(new Action<String>(this.UpdateStatus_richTextBox1), value);
            }
            else
            {
                this.htmlLabel1.Text = value;
            }
        }

        private void UpdateStatus_textBox1(Boolean value)
        {
            if (this.textBox1.InvokeRequired)
            {
                this.textBox1.Invoke(new Action<Boolean>(this.UpdateStatus_textBox1), value);
            }
            else
            {
                // With true, the text and visibility are recomputed from the fields. With false,
                // the box is hidden whatever min and max are.
                if (value)
                {
                    // With fewer than two items, a counter such as "1 di 1" adds nothing, so the
                    // box hides; Max 0 or 1 hides it, while Max 2 shows it.
                    if (this.max < 2)
                        this.textBox1.Visible = false;
                    else
                        this.textBox1.Visible = true;

                    this.textBox1.Text = String.Format("{0} di {1}", this.min, this.max);
                }
                else
                {
                    this.textBox1.Visible = false;
                }
            }
        }

        private void UpdateStatus_labelTitle(String value)
        {
            if (this.labelTitle.InvokeRequired)
            {
                this.labelTitle.Invoke(new Action<String>(this.UpdateStatus_labelTitle), value);
            }
            else
            {
                this.labelTitle.Text = value;
            }
        }

        private void UpdateStatus_labelTitleMaster(String value)
        {
            if (this.labelTitleMaster.InvokeRequired)
            {
                this.labelTitleMaster.Invoke(new Action<String>(this.UpdateStatus_labelTitleMaster), value);
            }
            else
            {
                this.labelTitleMaster.Text = value;
            }
        }

        private void UpdateStatus_labelProduct(String value)
        {
            if (this.labelProduct.InvokeRequired)
            {
                this.labelProduct.Invoke(new Action<String>(this.UpdateStatus_labelProduct), value);
            }
            else
            {
                this.labelProduct.Text = value;
            }
        }

        private void UpdateStatus_labelProductMaster(String value)
        {
            if (this.labelProductMaster.InvokeRequired)
            {
                this.labelProductMaster.Invoke(new Action<String>(this.UpdateStatus_labelProductMaster), value);
            }
            else
            {
                this.labelProductMaster.Text = value;
            }
        }
        #endregion

        private void pictureBox2_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Subscribers are notified first, then the views swap. Height doubles, for example from
        /// the designed 56 to 112, so the details panel (docked to fill, with a 96-pixel picture)
        /// has room.
        /// </summary>
        private void linkLabelDetails_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (OnMaximum != null)
            {
                OnMaximum(this, new MyEventArgs(this.Name));
            }

            this.panelMaster.Visible = false;
            this.Height *= 2;
            this.panelDetails.Visible = true;
        }

        /// <summary>
        /// Halving undoes the doubling, 112 back to 56. This link sits only on the details panel,
        /// so it can be clicked only when the row is expanded.
        /// </summary>
        private void linkLabelNODetails_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.panelDetails.Visible = false;
            this.Height /= 2;
            this.panelMaster.Visible = true;
        }

        /// <summary>
        /// Unlike the link, this can be called from outside at any time. The visibility check keeps
        /// a row that is already collapsed from halving again, which would take 56 to 28.
        /// </summary>
        public void Minimize()
        {
            if (this.panelDetails.Visible)
            {
                this.panelDetails.Visible = false;
                this.Height /= 2;
                this.panelMaster.Visible = true;
            }   
        }

        /// <summary>
        /// Process.Start hands the URL stored in Tag by DocumentUrl to the system's default
        /// handler.
        /// </summary>
        private void linkLabelDocMaster_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start((String)this.linkLabelDocMaster.Tag);
        }

        /// <summary>
        /// Same as the details-view link, but reads the summary link's Tag; both hold the same URL.
        /// </summary>
        private void linkLabelDoc_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start((String)this.linkLabelDoc.Tag);
        }


    }

}
