/*
 * Shows a dialog that lists the queued requests and reports the progress of a submission run
 * performed elsewhere. The caller fills the static requestList before the form loads. The Load
 * handler turns each Request into a row and sizes the two progress bars. A worker thread then
 * drives the display through the static Set and Update methods, each of which marshals to the UI
 * thread with Invoke when it is called from another thread. Cancel only raises the shared
 * CancelProc flag, and Finish closes the dialog; because the controls and the list are static, all
 * of these act on whichever form was constructed last.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using ImageManagement;

namespace PICSWorkstation
{
    public class SubmitRequest : Form
    {
        private static AuditLog AuditLogWriter = AuditLog.GetSingleton();
        /// <summary>
        /// Shared by every instance, and must hold Request objects. It must be non-null before
        /// Load, since LoadListViewBox trims and enumerates it without a check.
        /// </summary>
        private static ArrayList _requestList;
        private bool formLoaded = false;
        /// <summary>
        /// Set by the Cancel button and readable from any thread through CancelProc. Nothing in
        /// this class clears it, so a new run starts with whatever value the last one left unless
        /// the caller resets it.
        /// </summary>
        private static bool cancelProc = false;

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The controls that the worker updates are static so that the static helpers below can
        /// reach them without a form reference. InitializeComponent reassigns them each time a form
        /// is built.
        /// </summary>
        private static System.Windows.Forms.ListView listView1;
        private System.Windows.Forms.ColumnHeader chName;
        private System.Windows.Forms.ColumnHeader chRequestDate;
        private System.Windows.Forms.ColumnHeader chRequestStatus;
        private static System.Windows.Forms.ProgressBar progressBar1;
        private static System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private static System.Windows.Forms.Label label4;
        private static System.Windows.Forms.ProgressBar progressBar2;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private static System.Windows.Forms.Label label7;
        private System.Windows.Forms.ColumnHeader chError;
        private static System.Windows.Forms.Button btnFinish;
        private static System.Windows.Forms.Button btnCancel;

        public static ArrayList requestList
        {
            get { return _requestList; }
            set { _requestList = value; }
        }

        public bool FormLoaded
        {
            get { return formLoaded; }
            set { formLoaded = value; }
        }

        public static bool CancelProc
        {
            get { return cancelProc; }
            set { cancelProc = value; }
        }

        /// <summary>
        /// Current step of the per-request bar, which LoadListViewBox limits to 0..4.
        /// </summary>
        public static int ProgBarValue
        {
            get { return progressBar1.Value; }
        }

        public static int ProgBarMax
        {
            get { return progressBar1.Maximum; }
        }

        /// <summary>
        /// FormLoaded starts false so that GetReadyToShow keeps waiting until Load has filled the
        /// list.
        /// </summary>
        public SubmitRequest()
        {
            FormLoaded = false;
            InitializeComponent();
        }

        /// <summary>
        /// Runs before the form is first shown. Setting FormLoaded only after the rows exist is
        /// what releases the wait in GetReadyToShow.
        /// </summary>
        private void SubmitRequest_Load(object sender, EventArgs e)
        {
            LoadListViewBox();
            FormLoaded = true;
        }

        /// <summary>
        /// Handles VisibleChanged by pumping the message queue until Load has finished, so the form
        /// is not treated as ready before its rows and bar limits exist. Once FormLoaded is true,
        /// later visibility changes pass straight through.
        /// </summary>
        private void GetReadyToShow(Object sender, EventArgs e)
        {
            while (!FormLoaded)
                Application.DoEvents();
        }

        //
        // LoadListViewBox
        // This function takes the requestList array and populates the
        // list view box on the form for displaying the results (or lack
        // of) of the merge process.  Each item has the patients name and status.
        //
        private void LoadListViewBox()
        {
            // Build the two progress bars
            progressBar1.Minimum = 0;
            // Each request has four steps. SetLabelValues turns each step into 25 percent, so step
            // 3 shows as 75 and as 3/4.
            progressBar1.Maximum = 4;
            progressBar1.Step = 1;
            progressBar1.Style = ProgressBarStyle.Continuous;

            progressBar2.Minimum = 0;
            // A Step of 1 lets UpdateProgressBar advance the total bar one request per
            // PerformStep. Its Maximum is set after the loop to the request count.
            progressBar2.Step = 1;
            progressBar2.Style = ProgressBarStyle.Continuous;


            // Trim the list to accomodate the array size and improve performance
            requestList.TrimToSize();

            ListViewItem itm;
            // i tracks the row just added. It matches the item index only because the list view
            // starts empty when the form loads.
            int i = 0;
            string status = "";

            foreach (Request req in requestList)
            {
                // Column 0 holds the name taken from the PatientFile.Name slot of PatientData. The
                // sub-items added below become columns 1 to 3, in the order Date, Status, Error.
                itm = listView1.Items.Add(req.PatientData[(int)PatientFile.Name]);
                itm.SubItems.Add(req.RequestDate.ToString());
                // Status is an int, so it is compared with the RequestStatus values cast to int.
                switch (req.Status)
                {
                    case (int)RequestStatus.Queued:
                        status = "Queued";
                        break;
                    case (int)RequestStatus.Deleted:
                        status = "Deleted";
                        break;
                    case (int)RequestStatus.Submitted:
                        status = "Submitted";
                        break;
                    default:
                        status = "";
                        break;

                }
                itm.SubItems.Add(status);
                // The Error column starts blank; a worker can fill it later through
                // SetListViewText with column index 3.
                itm.SubItems.Add("");
                // The request ID is kept as a string in Tag so that a row can be matched back to
                // its request.
                listView1.Items[i].Tag = req.RequestID.ToString();
                i++;
            }


            // With three requests the total bar runs 0..3, with one PerformStep per finished
            // request.
            progressBar2.Maximum = requestList.Count;
            // Only Cancel is usable while the run is in progress; SetButtons switches the two
            // buttons when it ends.
            btnCancel.Enabled = true;
            btnFinish.Enabled = false;
        }

        private void btnFinish_Click(object sender, EventArgs e)
        {
            // Allow cross thread calls so UI updates can be done from a secondary thread
            Control.CheckForIllegalCrossThreadCalls = false;
            // After Close and Dispose, the static fields still refer to this form's disposed
            // controls until another SubmitRequest is constructed.
            Close();
            this.Dispose();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Only raises the shared flag. The buttons and bars stay as they are until the code
            // that reads CancelProc reacts.
            CancelProc = true;
        }

        /// <summary>
        /// Reads the static list view, so a form must have been constructed first.
        /// </summary>
        public static System.Drawing.Color GetBackColor()
        {
            return listView1.BackColor;
        }


        // These functions are here for the threads.  As they can do cross thread UI calls
        // we need to expose these functions to just set the UI.


        public static void SetButtons(bool cancelValue, bool finishValue)
        {
            // Called from a worker, both controls need Invoke, so the whole method runs twice on
            // the UI thread. Each run sets both buttons to the same values, so the end state
            // matches a single direct call.
            if (btnCancel.InvokeRequired)
            {
                SetButtonsCallback d = new SetButtonsCallback(SetButtons);
                btnCancel.Invoke(d, new object[] { cancelValue, finishValue });
            }
            else
            {
                btnCancel.Enabled = cancelValue;
            }
            if (btnFinish.InvokeRequired)
            {
                SetButtonsCallback d = new SetButtonsCallback(SetButtons);
                btnFinish.Invoke(d, new object[] { cancelValue, finishValue });
            }
            else
            {
                btnFinish.Enabled = finishValue;
            }
        }

        /// <summary>
        /// numRec is the row index as built by LoadListViewBox, and numCol is the column, from 0
        /// for Name to 3 for Error. An out-of-range index throws on the UI thread, and Invoke
        /// rethrows it to the caller.
        /// </summary>
        public static void SetListViewText(int numRec, int numCol, string myText)
        {
            if (listView1.InvokeRequired)
            {
                SetListViewTextCallback d = new SetListViewTextCallback(SetListViewText);
                listView1.Invoke(d, new object[] { numRec, numCol, myText });
            }
            else
            {
                listView1.Items[numRec].SubItems[numCol].Text = myText;
            }
        }

        /// <summary>
        /// numOrient chooses what to color: 1 sets the row background, 2 sets the text, and any
        /// other value does nothing.
        /// </summary>
        public static void SetListViewColor(int numRec, int numOrient, Color myColor)
        {
            if (listView1.InvokeRequired)
            {
                SetListViewColorCallback d = new SetListViewColorCallback(SetListViewColor);
                listView1.Invoke(d, new object[] { numRec, numOrient, myColor });
            }
            else
            {
                switch (numOrient)
                {
                    case 1:
                        listView1.Items[numRec].BackColor = myColor;
                        break;
                    case 2:
                        listView1.Items[numRec].ForeColor = myColor;
                        break;
                    default:
                        break;

                }
            }
        }

        /// <summary>
        /// Box 1 ignores perCent and derives the percent from the per-request bar; for example,
        /// Value 2 puts 50 in label1 and 2/4 in label7. Box 2 shows perCent as given in label4, and
        /// any other box number does nothing.
        /// </summary>
        public static void SetLabelValues(int boxNumber, string perCent)
        {
            String TempPercent;
            if (boxNumber == 1)
                TempPercent = Convert.ToString(progressBar1.Value * 25);
            else
                TempPercent = perCent;

            String tmpCnt;
            tmpCnt = progressBar1.Value.ToString() + "/4";

            switch (boxNumber)
            {
                case 1:
                    // As in SetButtons, a worker call marshals once for each of the two labels.
                    // Both updates therefore run twice on the UI thread, each time with the same
                    // text.
                    if (label1.InvokeRequired)
                    {
                        SetTextCallback d = new SetTextCallback(SetLabelValues);
                        label1.Invoke(d, new object[] { boxNumber, TempPercent });
                    }
                    else
                    {
                        label1.Text = TempPercent;
                        // Refresh repaints the label at once instead of waiting for the next paint
                        // message.
                        label1.Refresh();
                    }
                    if (label7.InvokeRequired)
                    {
                        SetTextCallback d = new SetTextCallback(SetLabelValues);
                        label7.Invoke(d, new object[] { boxNumber, TempPercent });
                    }
                    else
                    {
                        label7.Text = tmpCnt;
                        label7.Refresh();
                    }
                    break;
                case 2:
                    if (label4.InvokeRequired)
                    {
                        SetTextCallback d = new SetTextCallback(SetLabelValues);
                        label4.Invoke(d, new object[] { boxNumber, TempPercent });
                    }
                    else
                    {
                        label4.Text = TempPercent;
                        label4.Refresh();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// barOp 1 sets the bar to barValue. Any other barOp advances it: bar 1 by barValue, and
        /// bar 2 by its Step of 1 whatever barValue is. Bars other than 1 and 2 are ignored.
        /// </summary>
        public static void UpdateProgressBar(int bar, int barValue, int barOp)
        {
            switch (bar)
            {
                case 1:
                    if (progressBar1.InvokeRequired)
                    {
                        SetProgressCallback d = new SetProgressCallback(UpdateProgressBar);
                        progressBar1.Invoke(d, new object[] { bar, barValue, barOp });
                    }
                    else
                    {
                        // With barOp 1, barValue must lie within the bar's range, or setting Value
                        // throws. Increment instead stops at the limits.
                        if (barOp == 1)
                            progressBar1.Value = barValue;
                        else
                            progressBar1.Increment(barValue);
                        progressBar1.Refresh();
                    }
                    break;
                case 2:
                    if (progressBar2.InvokeRequired)
                    {
                        SetProgressCallback d = new SetProgressCallback(UpdateProgressBar);
                        progressBar2.Invoke(d, new object[] { bar, barValue, barOp });
                    }
                    else
                    {
                        if (barOp == 1)
                            progressBar2.Value = barValue;
                        else
                            progressBar2.PerformStep();
                        progressBar2.Refresh();
                    }
                    break;
                default:
                    break;
            }
        }




        // These are the delegates that do the thread cross calls for the class
        private delegate void SetButtonsCallback(bool cancelValue, bool finishValue);
        private delegate void SetListViewTextCallback(int numRec, int numCol, string myText);
        private delegate void SetTextCallback(int boxNumber, string perCent);
        private delegate void SetProgressCallback(int myBar, int myBarValue, int myBarOp);
        private delegate void SetListViewColorCallback(int numRec, int numOrient, System.Drawing.Color myColor);


        /// <summary>
        /// components stays null in this form because InitializeComponent never creates it, so only
        /// the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls, assigning the static ones without this so that each new form
        /// replaces them. The Value and Text settings made here are initial values; LoadListViewBox
        /// and the worker's updates overwrite them.
        /// </summary>
        private void InitializeComponent()
        {
            listView1 = new System.Windows.Forms.ListView();
            this.chName = new System.Windows.Forms.ColumnHeader();
            this.chRequestDate = new System.Windows.Forms.ColumnHeader();
            this.chRequestStatus = new System.Windows.Forms.ColumnHeader();
            this.chError = new System.Windows.Forms.ColumnHeader();
            progressBar1 = new System.Windows.Forms.ProgressBar();
            label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            label4 = new System.Windows.Forms.Label();
            progressBar2 = new System.Windows.Forms.ProgressBar();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            label7 = new System.Windows.Forms.Label();
            btnFinish = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // listView1
            // 
            listView1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chName,
            this.chRequestDate,
            this.chRequestStatus,
            this.chError});
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            listView1.Location = new System.Drawing.Point(12, 55);
            listView1.MultiSelect = false;
            listView1.Name = "listView1";
            listView1.Size = new System.Drawing.Size(664, 308);
            listView1.TabIndex = 0;
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = System.Windows.Forms.View.Details;
            // 
            // chName
            // 
            this.chName.Text = "Name";
            this.chName.Width = 200;
            // 
            // chRequestDate
            // 
            this.chRequestDate.Text = "Request Date";
            this.chRequestDate.Width = 150;
            // 
            // chRequestStatus
            // 
            this.chRequestStatus.Text = "Request Status";
            this.chRequestStatus.Width = 120;
            // 
            // chError
            // 
            this.chError.Text = "Error";
            this.chError.Width = 194;
            // 
            // progressBar1
            // 
            progressBar1.Location = new System.Drawing.Point(15, 382);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(389, 23);
            progressBar1.TabIndex = 1;
            progressBar1.Value = 35;
            // 
            // label1
            // 
            label1.Location = new System.Drawing.Point(410, 392);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(25, 13);
            label1.TabIndex = 2;
            label1.Text = "35";
            label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(431, 392);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(62, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "% Complete";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(431, 434);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(62, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "% Complete";
            // 
            // label4
            // 
            label4.Location = new System.Drawing.Point(410, 434);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(25, 13);
            label4.TabIndex = 5;
            label4.Text = "87";
            label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // progressBar2
            // 
            progressBar2.Location = new System.Drawing.Point(15, 424);
            progressBar2.Name = "progressBar2";
            progressBar2.Size = new System.Drawing.Size(389, 23);
            progressBar2.TabIndex = 4;
            progressBar2.Value = 87;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 366);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(84, 13);
            this.label5.TabIndex = 7;
            this.label5.Text = "Current Request";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 408);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(31, 13);
            this.label6.TabIndex = 8;
            this.label6.Text = "Total";
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(102, 366);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(24, 13);
            label7.TabIndex = 9;
            label7.Text = "2/4";
            // 
            // btnFinish
            // 
            btnFinish.Location = new System.Drawing.Point(446, 483);
            btnFinish.Name = "btnFinish";
            btnFinish.Size = new System.Drawing.Size(75, 23);
            btnFinish.TabIndex = 10;
            btnFinish.Text = "Finish";
            btnFinish.UseVisualStyleBackColor = true;
            btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
            // 
            // btnCancel
            // 
            btnCancel.Location = new System.Drawing.Point(559, 483);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(75, 23);
            btnCancel.TabIndex = 11;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // SubmitRequest
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(688, 529);
            this.ControlBox = false;
            this.Controls.Add(btnCancel);
            this.Controls.Add(btnFinish);
            this.Controls.Add(label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label3);
            this.Controls.Add(label4);
            this.Controls.Add(progressBar2);
            this.Controls.Add(this.label2);
            this.Controls.Add(label1);
            this.Controls.Add(progressBar1);
            this.Controls.Add(listView1);
            this.Name = "SubmitRequest";
            this.Text = "Submit Request";
            this.Load += new System.EventHandler(this.SubmitRequest_Load);
            this.VisibleChanged += new System.EventHandler(this.GetReadyToShow);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
