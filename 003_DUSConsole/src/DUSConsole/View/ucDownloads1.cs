/*
 * Lays out one collapsible ucListMin row per update section inside panel1, stacking the rows top
 * to bottom at multiples of the row height. Scrolling works by moving panel1 up by the vertical
 * scroll bar's value. Each Show call first drops rows whose section is gone (GetListToRemove,
 * RemoveListControl), then refreshes the rows it finds by name and appends rows for new sections
 * through UpdateStatus. Progress comes from the download list passed to Show, which is kept in a
 * field for UpdateProgressBar. Adding and removing rows go through the panel's Invoke when called
 * off its thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using RENVITIX.Common;
using RENVITIX.Common.Model;

namespace DUSConsole.View
{
    public partial class ucDownloads1 : UserControl
    {
        private int height = 0;

        /// <summary>
        /// Set by each Show call and read by UpdateProgressBar, which matches downloads to updates
        /// by GuidJob; while it is null, every row's progress is set to 0.
        /// </summary>
        private List<Download> downloads;


        public ucDownloads1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Brings the rows in line with the given sections. Pass the full current list each time,
        /// since any row without a matching section is removed. A null list removes every row and
        /// returns early.
        /// </summary>
        public void Show(List<DUSSection> sections, List<Download> downloadsParam)
        {
            this.downloads = downloadsParam;
            height = 0;

            List<Control> listControlToRemove = GetListToRemove(sections);
            foreach (Control c in listControlToRemove)
            {
                RemoveListControl(c);
            }

            // Sets the background for the state after removals. With no rows, the panel is also
            // stretched to the control's client height and shows the image; with rows, it shows
            // none.
            if (panel1.Controls.Count == 0)
            {
                panel1.Height = this.ClientSize.Height;
                panel1.BackgroundImage = global::DUSConsole.Properties.Resources.package_new;
            }

            if (panel1.Controls.Count > 0)
            {
                panel1.BackgroundImage = null;
            }


            if (sections == null)
            {
                return;
            }

            ucListMin userControlMaster = new ucListMin();
            foreach (DUSSection section in sections)
            {
                
                // Sections marked as deleted, or whose product description is the info marker, get
                // neither a new row nor an update.
                if (section.SectionUpdateInfo.PackageDir == "---DELETED---")
                {
                    continue;
                }

                if (section.SectionUpdateInfo.ProductDescription == "---INFO---")
                {
                    continue;
                }

                bool isSectionInfo = false;
                foreach (QueueUpdateInfo updateInfo in section.SectionUpdateInfo.Updates)
                {
                    if (updateInfo.Description == "---INFO---")
                    {
                        isSectionInfo = true;
                    }
                }

                bool found = false;

                foreach (Control c in panel1.Controls)
                {
                    // Row names follow "ucList_{SectionGuid}_{PackageDir}". GetListToRemove splits
                    // the name at its first two '_' and compares the second and third parts, so both
                    // places must keep this format.
                    if (c.Name == "ucList_" + section.SectionGuid.ToString() + "_" + section.SectionUpdateInfo.PackageDir)
                    {
                        userControlMaster = (ucListMin)c;
                        found = true;
                        userControlMaster.IsRowMin = true;
                        userControlMaster.Status = section.Status;

                        bool allFinished = false;
                        // A Processing section is shown as Finished once each of its updates has
                        // status Ended or EndedWithError. For example, Ended, EndedWithError,
                        // Ended gives Finished, while one update still Working keeps Processing.
                        // An empty Updates array also gives Finished.
                        if (section.Status == QueueSectionStatus.Processing)
                        {
                            allFinished = true;
                            foreach (QueueUpdateInfo updateInfo in section.SectionUpdateInfo.Updates)
                            {
                                if ( !(updateInfo.Status == "Ended" || updateInfo.Status == "EndedWithError" ) )
                                {
                                    allFinished = false;
                                    break;
                                }
                            }
                        }
                        

                        if ( allFinished )
                        {
                            userControlMaster.Status = QueueSectionStatus.Finished;
                        }

                        UpdateProgressBar(userControlMaster, section);

                        break;
                    }
                }

                if (found == false)
                {
                    // The new row's top is the current row count times the row height, just below
                    // the last row. Its width leaves room for the scroll bar plus 5 pixels. The
                    // row joins the panel only in UpdateStatus.
                    userControlMaster = new ucListMin();
                    userControlMaster.OnMaximum += new MyEventHandler(userControlMaster_OnMaximum);
                    userControlMaster.Location = new System.Drawing.Point(0, (panel1.Controls.Count) * (userControlMaster.Height));
                    userControlMaster.Name = "ucList_" + section.SectionGuid.ToString() + "_" + section.SectionUpdateInfo.PackageDir;
                    userControlMaster.Size = new System.Drawing.Size(this.ClientSize.Width - vScrollBar1.Width - 5, userControlMaster.Height);
                    userControlMaster.TabIndex = 0;
                    userControlMaster.ProductDescription = section.SectionUpdateInfo.ProductDescription;
                    userControlMaster.Title = section.SectionUpdateInfo.SectionName;
                    userControlMaster.Message = section.SectionUpdateInfo.DescriptionHTML;
                    userControlMaster.DocumentUrl = section.SectionUpdateInfo.DocumentUrl;
                    userControlMaster.IsRowMin = true;
                    userControlMaster.Status = section.Status;
                    UpdateProgressBar(userControlMaster, section);

                    userControlMaster.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));

                    UpdateStatus(userControlMaster);
                }
            }


            // Checks the background again, now that rows may have been added.
            if (panel1.Controls.Count == 0)
            {
                panel1.Height = this.ClientSize.Height;
                panel1.BackgroundImage = global::DUSConsole.Properties.Resources.package_new;
            }

            if (panel1.Controls.Count > 0)
            {
                panel1.BackgroundImage = null;
            }

        }

        /// <summary>
        /// Calls Minimize on every row in the panel whenever any row raises OnMaximum; controls
        /// without the ucList_ name prefix are skipped.
        /// </summary>
        private void userControlMaster_OnMaximum(object source, MyEventArgs e)
        {
            foreach (Control control in panel1.Controls)
            {
                if (control.Name.StartsWith("ucList_"))
                {
                    ucListMin userControlMaster = (ucListMin)control;
                    userControlMaster.Minimize();
                }
            }
        }

        
        /// <summary>
        /// Sets a row's progress from the downloads whose GuidJob matches one of the section's
        /// updates. Progress is taken from the last match found in state TRANSFERRING, TRANSFERRED,
        /// WORKING or ENDED (compared upper-cased), and is 0 otherwise. With n updates and k
        /// matched downloads, Min is n - k + 1 and Max is n; for example, 5 updates with 2 matches
        /// give 4 of 5. With no match, Min and Max keep their old values.
        /// </summary>
        private void UpdateProgressBar(ucListMin userControlMaster, DUSSection section)
        {
            bool download = false;
            int countUpdatesWithDownload = 0;
            if (downloads != null && section.SectionUpdateInfo.Updates != null)
            {
                foreach (QueueUpdateInfo updateInfo in section.SectionUpdateInfo.Updates)
                {
                    foreach (Download dw in downloads)
                    {
                        if (dw.GuidJob == updateInfo.GuidJob)
                        {
                            countUpdatesWithDownload++;
                            string state = dw.State.ToUpper();
                            if (state == "TRANSFERRING" || state == "TRANSFERRED" || state == "WORKING" || state == "ENDED")
                            {
                                download = true;
                                userControlMaster.Progress = dw.Progress;
                            }
                        }
                    }
                }
            }

            if (download == false)
            {
                userControlMaster.Progress = 0;
            }

            if (countUpdatesWithDownload > 0)
            {
                userControlMaster.Min = section.SectionUpdateInfo.Updates.Length - countUpdatesWithDownload + 1;
                userControlMaster.Max = section.SectionUpdateInfo.Updates.Length;
            }

        }

        /// <summary>
        /// Adds a new row, re-entering itself through Invoke when called off the panel's thread.
        /// The panel is sized one row taller than the rows it holds, and the scroll bar jumps to
        /// its maximum so the newest row is in view. For example, 20 rows of 40 px in a 534 px
        /// client give height 840, Maximum 316 and panel top -316.
        /// </summary>
        private void UpdateStatus(ucListMin userControlMaster)
        {
            Control ctrl = this.panel1;
            if (ctrl.InvokeRequired)
            {
                ctrl.Invoke(new System.Action<ucListMin>(this.UpdateStatus), new object[] { userControlMaster });
            }
            else
            {
                panel1.Controls.Add(userControlMaster);

                if (panel1.Controls.Count > 0)
                {
                    panel1.BackgroundImage = null;
                    panel1.Height = (panel1.Controls.Count) * (userControlMaster.Height) + (userControlMaster.Height);
                    vScrollBar1.Maximum = panel1.Height - this.ClientSize.Height + 10;
                }
                else
                {
                    panel1.BackgroundImage = global::DUSConsole.Properties.Resources.package_new;
                    panel1.Height = 0;
                    vScrollBar1.Maximum = 0;
                }

                vScrollBar1.Minimum = 0;
                vScrollBar1.Value = vScrollBar1.Maximum;
                panel1.Top = -vScrollBar1.Value;
            }
        }

        /// <summary>
        /// Removes one row on the panel's thread, closes the gap it leaves, and then disposes it.
        /// </summary>
        private void RemoveListControl(Control ctlList)
        {
            Control ctrl = this.panel1;
            if (ctrl.InvokeRequired)
            {
                ctrl.Invoke(new System.Action<Control>(this.RemoveListControl), new object[] { ctlList });
            }
            else
            {
                panel1.Controls.Remove(ctlList);
                // The rows below move up one place and the panel loses one row, so each row stays
                // at its index times the row height, where Show adds the next one. A row shown
                // expanded is collapsed first, so its height is one row.
                ((ucListMin)ctlList).Minimize();
                foreach (Control c in panel1.Controls)
                {
                    if (c.Top > ctlList.Top)
                    {
                        c.Top -= ctlList.Height;
                    }
                }
                panel1.Height -= ctlList.Height;
                ctlList.Dispose();
            }
        }

        /// <summary>
        /// Lists every panel control whose name matches no section by guid and package dir. The
        /// caller removes them afterwards, so the Controls collection is not changed while it is
        /// being enumerated. The split keeps at most three parts, so a package dir containing '_'
        /// still compares whole. A name with fewer than three parts is always listed, and so is
        /// every control when sections is null.
        /// </summary>
        private List<Control> GetListToRemove(List<DUSSection> sections)
        {
            List<Control> listControlToRemove = new List<Control>();
            bool found = false;

            foreach (Control c in panel1.Controls)
            {
                found = false;
                string[] names = c.Name.Split(new char[] { '_' }, 3);
                if (names.Length >= 3)
                {
                    if (sections != null)
                    {
                        foreach (DUSSection section in sections)
                        {
                            if (names[1] == section.SectionGuid.ToString() && names[2] == section.SectionUpdateInfo.PackageDir)
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }

                if (found == false)
                {
                    listControlToRemove.Add(c);
                }
            }

            return listControlToRemove;
        }

        private void hScrollBar1_Scroll(object sender, ScrollEventArgs e)
        {
        }

        /// <summary>
        /// Shifts the panel up by the scroll value, so a row at y inside the panel is drawn at y
        /// minus that value.
        /// </summary>
        private void vScrollBar1_Scroll(object sender, ScrollEventArgs e)
        {
            panel1.Top = -vScrollBar1.Value;

        }

        /// <summary>
        /// Keeps the scroll range in step with the panel height, using the same formula as
        /// UpdateStatus. With no rows, the panel fills the client area and the range is 0.
        /// </summary>
        private void panel1_Resize(object sender, EventArgs e)
        {
            if (panel1.Controls.Count > 0)
            {
                vScrollBar1.Maximum = panel1.Height - this.ClientSize.Height + 10;
            }
            else
            {
                panel1.Height = this.ClientSize.Height;
                vScrollBar1.Maximum = panel1.Height - this.ClientSize.Height;
            }
            
        }

    }
}
