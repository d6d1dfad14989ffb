/*
 * The workstation's main window. On load it reads the user and picture folders, signs on to VistA,
 * opens (on a first run builds) the database and connects to NCMD, showing the outcome in the
 * status line. Its controls run each job: PIMS look-up by SSN, the photo wizard, queueing a
 * request, the queue with details and delete, submission to NCMD on a worker thread that drives
 * the SubmitRequest dialog, the veteran's card history, reissued cards and the audit log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PICSCapture;

namespace PICSWorkstation
{
    /// <summary>
    /// Handlers share state across clicks: the Request singleton and lookedUp carry a PIMS look-up
    /// into the photo, queue and history steps, and queue holds the Request objects behind the
    /// lvQueue rows, so a queue row index is also an index into queue.
    /// </summary>
    public class PICSWorkstationMain : Form
    {
        /// <summary>
        /// Shared by all instances; it only forwards to PICSDatabase, so writes go nowhere useful
        /// until StartUp has opened the database.
        /// </summary>
        private static AuditLog AuditLogWriter = AuditLog.GetSingleton();
        private NCMDInterface ncmd = NCMDInterface.GetSingleton();
        /// <summary>
        /// The Pending requests shown in the queue list, in its row order.
        /// </summary>
        private ArrayList queue = new ArrayList();
        /// <summary>
        /// Set only by LookUp, true only when ParsePIMS accepted the reply; QueueRequest and
        /// btnHistory_Click refuse to run while it is false, so a failed look-up blocks queueing
        /// stale data.
        /// </summary>
        private bool lookedUp = false;
        /// <summary>
        /// Filled in StartUp from the registry and only read by RefreshStatus, which shows "(none)"
        /// while it is empty.
        /// </summary>
        private string vistaServer = "";

        // Names of the PatientData and CardData slots, as PICSDatabase's index constants name them.
        private static readonly string[] PatientFields = { "Pat_LeafPath", "NameOfPatient", "NamePrefix", "GivenName",
            "MiddleName", "FamilyName", "SSN", "NameSuffix", "DateOfBirth", "ICN", "PicturePath", "City", "State",
            "Email", "Address1", "Address2", "Address3", "Zip", "ServiceConnect", "FullName", "ImageTrackingID" };
        /// <summary>
        /// Index i names slot i of CardData, so slot 23 is NameOfCard and slot 0 the card leaf
        /// path; QueueRequest and SubmitOne rely on those positions.
        /// </summary>
        private static readonly string[] CardFields = { "Card_LeafPath", "Location", "LocationNumber", "Station",
            "IssuerVistA", "Card_Status", "Version", "Type", "Manufacturer", "ExpirationDate", "StatusChangeDate",
            "StatusChangeBy", "PrintReleaseStatus", "WorkstationRequestDate", "RequestFileDate", "RequestFilename",
            "AckReceiptDate", "AckFilename", "AcceptRejectCode", "CompletedDate", "CompletedFilename",
            "TransmitAttempts", "VetDFN", "NameOfCard", "Card_ICN", "VISN", "IssuerNT", "POW", "PurpleHeart", "ClientVersion" };
        // In the order GetCurrentCardStatus asks for them.
        private static readonly string[] CardStatusFields = { "Location", "LocationNumber", "VISN", "VetDFN",
            "Station", "Version", "Type", "Manufacturer", "ExpirationDate", "StatusChangeDate", "StatusChangeBy",
            "WorkstationRequestDT", "Print 412", "Print 413", "Print 414", "Print 415", "Print 416", "Print 419",
            "Print 417", "Print 418", "PrintReleaseStatus", "IssuerVistA", "Card_Status" };

        private TextBox txtSSN;
        private TabControl tabs;
        private TabPage tabRequest, tabQueue, tabHistory, tabReissued, tabAudit;
        private ListView lvData, lvQueue, lvCards, lvRecord, lvReissued;
        private PictureBox pbPhoto, pbNCMDPhoto;
        private Label lblCards;
        private ComboBox cmbType, cmbSeverity, cmbCategory;
        private TextBox txtUserNT, txtUserVistA;
        private DateTimePicker dtFrom, dtTo;
        private DataGridView dgAudit;
        private PictureBox pbNCMD;
        private Label lblNCMD;
        private ToolStripStatusLabel lblStatus;

        public PICSWorkstationMain()
        {
            InitializeComponent();
        }

        private void PICSWorkstationMain_Load(object sender, EventArgs e)
        {
            StartUp();
        }

        /// <summary>
        /// The start sequence. A failure of one part is shown and the others still run, so the
        /// window stays usable for what does not need the failed part.
        /// </summary>
        public void StartUp()
        {
            // Reused by the database and NCMD steps; it is reset before the NCMD step so a
            // database error text is not shown as the NCMD reason.
            string err = "";
            string name, duz;

            ConfigSettings.UserNT = Environment.UserName;
            ConfigSettings.PicturePath = ConfigSettings.ReadSetting("PicturePath");
            // Both folders must exist before DeletedTransactionPath archiving and NCMD photo
            // downloads write into them; CreateDirectory does nothing if a folder already exists.
            ConfigSettings.NCMDPicturePath = ConfigSettings.ReadSetting("NCMDPicturePath");
            // Made with native paths: Mono's CreateDirectory does not map backslashes, while the
            // file calls that later write into these folders do.
            Directory.CreateDirectory(Native(ConfigSettings.DeletedTransactionPath));
            Directory.CreateDirectory(Native(ConfigSettings.NCMDPicturePath));

            // The VistA result decides UserVistA and DUZ; on failure they keep their previous
            // values and only a message is shown.
            vistaServer = ConfigSettings.GetServerAndPortFromRegistry();
            if (VistA.Broker.SignOn(vistaServer, out name, out duz))
            {
                ConfigSettings.UserVistA = name;
                ConfigSettings.DUZ = duz;
            }
            else
                ShowMessage("VistA sign-on failed; requests cannot be queued.", "VistA", MessageBoxIcon.Error);

            try
            {
                // IsTrue treats anything but a parseable "true" as false, so a missing setting
                // also triggers this check. Example: first run with the database already present
                // makes CheckForDatabase true, the build is skipped and both flags are still
                // updated.
                if (IsTrue(ConfigSettings.ApplicationFirstRun) || !IsTrue(ConfigSettings.DatabaseIsInstalled))
                {
                    if (!PICSDatabase.CheckForDatabase() && !PICSDatabase.BuildInitialDatabase())
                        throw new Exception("The database was not built.");
                    ConfigSettings.DatabaseIsInstalled = "true";
                    ConfigSettings.ApplicationFirstRun = "false";
                }
                // Short-circuit order means Upgrade runs only on an opened database and old audit
                // rows are purged only after the upgrade; the first failing step's err becomes the
                // exception text.
                if (!PICSDatabase.OpenDatabase(null, ref err) || !PICSDatabase.UpgradeDatabase(ref err) ||
                    !PICSDatabase.DeleteOldAuditLogEntries(ref err))
                    throw new Exception(err);
            }
            catch (Exception x)
            {
                ShowMessage("The database could not be opened: " + x.Message, "Database", MessageBoxIcon.Error);
                // Logged through the same database that failed, so this entry may not be written;
                // logMessage's false return is ignored here.
                AuditLogWriter.logMessage("Database start failed: " + x.Message, EnumAuditLogType.ERROR, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.DATABASE);
            }

            pbNCMD.Image = Properties.Resources.changing16;
            // Test mode also picks which LDAP credential setting is passed to SetupCMD.
            bool test = IsTrue(ConfigSettings.QueueTestRequests);
            ncmd.SetTestMode(test);
            try
            {
                err = "";
                // Both must succeed for ConnectedStatus; SetupCMD is not called when
                // InitNCMDInterface fails, and any exception is folded into the same false result
                // with its message kept in err.
                ncmd.ConnectedStatus = ncmd.InitNCMDInterface(ref err) &&
                    ncmd.SetupCMD(IsTrue(test ? ConfigSettings.UseLDAPTestCredentials : ConfigSettings.UseLDAPCredentials));
            }
            catch (Exception x)
            {
                err = x.Message;
                ncmd.ConnectedStatus = false;
            }
            pbNCMD.Image = ncmd.ConnectedStatus ? Properties.Resources.link16 : Properties.Resources.broken16;
            // The same text is later shown by the history and reissued buttons as the reason NCMD
            // cannot be used.
            lblNCMD.Text = ncmd.ConnectedStatus ? "NCMD connected" : "NCMD not connected: " + err;

            // RefreshQueue also calls RefreshStatus, so the status line is first filled here.
            RefreshQueue();
            // Short-circuit keeps the reissued-card query from running without a connection; the
            // tab switches only when at least one reissued card was listed.
            if (ncmd.ConnectedStatus && ShowReissued() > 0)
                tabs.SelectedTab = tabReissued;
        }

        /// <summary>
        /// App and DVANCMD versions, the VistA server, and the pending count, last attempt and
        /// number of requests last tried more than a day ago.
        /// </summary>
        public void RefreshStatus()
        {
            string count = "", last = "", old = "", err = "", dvancmd;
            try
            {
                // Any exception from the version call is shown as "not found" rather than stopping
                // the status refresh.
                dvancmd = ncmd.GetVersion();
            }
            catch (Exception)
            {
                dvancmd = "not found";
            }
            // Blank last or old values mean no attempts yet, shown as "none" and "0"; a false
            // return replaces the whole pending part with "Database not open".
            string pending = PICSDatabase.GetPendingCountAndDate(ref count, ref last, ref old, ref err) ?
                "Pending " + count + ", last attempt " + (last == "" ? "none" : last) + ", older than a day " + (old == "" ? "0" : old) :
                "Database not open";
            lblStatus.Text = "Version " + ConfigSettings.AppVersion + " | DVANCMD " + dvancmd + " | VistA " +
                (vistaServer == "" ? "(none)" : vistaServer) + " | " + ConfigSettings.UserVistA + " | " + pending;
        }

        #region PIMS look-up and photo
        /// <summary>
        /// Asks PIMS for the veteran with this SSN and parses the reply into the shared Request.
        /// </summary>
        public bool LookUp(string ssn)
        {
            // Every line the PIMS server sends before closing the connection is kept and handed to
            // ParsePIMS as a list.
            List<string> reply = new List<string>();
            Request req = Request.GetSingleton();
            try
            {
                // PIMMSPort must be a number; int.Parse throws on anything else, which the catch
                // below reports as a failed look-up.
                using (TcpClient client = new TcpClient(ConfigSettings.PIMMSServer, int.Parse(ConfigSettings.PIMMSPort)))
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The SSN is sent as one CRLF-terminated ASCII line; the loop then reads until
                    // the server closes the stream, since ReadLine returns null only at end of
                    // stream.
                    byte[] data = Encoding.ASCII.GetBytes(ssn + "\r\n");
                    stream.Write(data, 0, data.Length);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        reply.Add(line);
                }
                // The old list and Request fields are cleared only after a reply arrived, so a
                // connection failure leaves the previous veteran's data on screen while lookedUp
                // turns false.
                lvData.Items.Clear();
                req.ClearDataElements();
                lookedUp = req.ParsePIMS(reply);
            }
            catch (Exception x)
            {
                lookedUp = false;
                ShowMessage("PIMS look-up failed: " + x.Message, "PIMS", MessageBoxIcon.Error);
                AuditLogWriter.logMessage("PIMS look-up failed: " + x.Message, EnumAuditLogType.ERROR, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.PIMS);
                return false;
            }
            if (!lookedUp)
            {
                // PimsMsg carries the parser's reason for rejecting the reply.
                ShowMessage(req.PimsMsg, "PIMS", MessageBoxIcon.Information);
                return false;
            }
            // Patient rows replace the list, then card rows are appended below them.
            ShowFields(lvData, PatientFields, req.PatientData, false);
            ShowFields(lvData, CardFields, req.CardData, true);
            // A photo taken before this look-up is not this veteran's.
            File.Delete(TempPhoto);
            pbPhoto.Image = null;
            return true;
        }

        private void btnLookUp_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            // Leading and trailing spaces are removed before the SSN goes to PIMS.
            LookUp(txtSSN.Text.Trim());
            Cursor = Cursors.Default;
            // Switches to the Request tab whether or not the look-up succeeded, so its result or
            // cleared list is visible.
            tabs.SelectedTab = tabRequest;
        }

        /// <summary>
        /// Where the wizard saves the photo: a native path, since GDI+ does not map backslashes.
        /// </summary>
        public static string TempPhoto
        {
            // The two settings are joined with no separator, so PicturePath needs a trailing
            // separator for the temp file to land inside that folder.
            get { return Native(ConfigSettings.PicturePath + ConfigSettings.TempFileName); }
        }

        private void btnTakePicture_Click(object sender, EventArgs e)
        {
            using (PictureWizard wizard = new PictureWizard())
            {
                // The wizard writes to TempPhoto; the preview is loaded only when it returns OK
                // and the file exists.
                wizard.PicturePath = TempPhoto;
                if (wizard.Initialize() && wizard.ShowDialog(this) == DialogResult.OK && File.Exists(TempPhoto))
                    pbPhoto.Image = LoadPhoto(TempPhoto);
            }
        }

        /// <summary>
        /// Copies the file into memory first, so the file stays free to be replaced or moved.
        /// </summary>
        private static Image LoadPhoto(string path)
        {
            // Image.FromStream needs its stream for the image's lifetime, so a new Bitmap copy is
            // returned and both the stream and the first image can be disposed.
            using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
            using (Image image = Image.FromStream(ms))
                return new Bitmap(image);
        }
        #endregion

        #region Queue
        /// <summary>
        /// Moves the photo to a file of its own under PicturePath and stores the looked-up request;
        /// returns the new RequestID, or -1.
        /// </summary>
        public int QueueRequest()
        {
            // Queues whatever the last successful LookUp left in the shared Request.
            Request req = Request.GetSingleton();
            string err = "";
            int id = -1;

            // Both a successful look-up and a taken photo are required; either missing returns -1
            // with no change.
            if (!lookedUp || !File.Exists(TempPhoto))
            {
                ShowMessage("Look up a veteran and take a picture first.", "Queue Request", MessageBoxIcon.Information);
                return -1;
            }
            // File name is slot 23 (NameOfCard) plus a timestamp down to milliseconds, so repeated
            // requests for the same name get distinct files.
            string photo = Path.Combine(Native(ConfigSettings.PicturePath), req.CardData[23] + DateTime.Now.ToString("_yyyyMMddHHmmssfff") + ".jpg");
            File.Move(TempPhoto, photo);
            // Slot 10 is PicturePath, so the stored request points at the moved photo rather than
            // the temp file.
            req.PatientData[10] = photo;
            req.Status = (int)RequestStatus.Queued;
            req.RequestDate = req.LastAttemptDate = DateTime.Now;
            req.AttemptCount = 0;
            // Error masks start at DEFAULT_DATA_ERROR and attempts at zero; SubmitOne later sets
            // bits and counts attempts from here.
            req.PatientDataError = req.CardDataError = Request.DEFAULT_DATA_ERROR;
            req.LastAttemptByUserNT = ConfigSettings.UserNT;
            if (!PICSDatabase.CreateRequest(req, true, ref id, ref err))
            {
                // On a failed insert the photo goes back to TempPhoto so the user can queue again
                // without retaking it.
                File.Move(photo, TempPhoto);
                return -1;
            }
            // Adds one to the request count for the request's date; its result is not checked.
            PICSDatabase.IncrementRequestCount(req.RequestDate, 1, ref err);
            AuditLogWriter.logMessage("Request " + id + " queued for " + req.PatientData[1], EnumAuditLogType.INFO, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.REQUEST);
            // Clearing the preview matches the temp file having been moved away.
            pbPhoto.Image = null;
            RefreshQueue();
            return id;
        }

        private void btnQueue_Click(object sender, EventArgs e)
        {
            // A real RequestID is positive; -1 keeps the user on the Request tab.
            if (QueueRequest() > 0)
                tabs.SelectedTab = tabQueue;
        }

        public void RefreshQueue()
        {
            string err = "";
            // Reloads queue in place with the Pending requests, so indices held by open dialogs or
            // delete calls refer to the new order.
            PICSDatabase.GetRequests(EnumRequestStatus.Pending, queue, ref err);
            lvQueue.Items.Clear();
            // Columns: name, request date, attempts, last attempt (blank until a first attempt),
            // and the patient and card error masks as "patient/card".
            foreach (Request r in queue)
                lvQueue.Items.Add(new ListViewItem(new string[] { r.PatientData[1], r.RequestDate.ToString(),
                    r.AttemptCount.ToString(), r.AttemptCount > 0 ? r.LastAttemptDate.ToString() : "",
                    r.PatientDataError + "/" + r.CardDataError }));
            RefreshStatus();
        }

        /// <summary>
        /// Exposes the same list object, not a copy, so changes made by RefreshQueue are seen
        /// through it.
        /// </summary>
        public ArrayList Queue
        {
            get { return queue; }
        }

        private void btnDetails_Click(object sender, EventArgs e)
        {
            // Details gets the whole list and the selected index.
            if (lvQueue.SelectedIndices.Count > 0)
                using (RequestDetails details = new RequestDetails(lvQueue.SelectedIndices[0], queue))
                    details.ShowDialog(this);
        }

        /// <summary>
        /// Archives the request at this queue position, then deletes it.
        /// </summary>
        public bool DeleteRequest(int index)
        {
            // index is a position in queue, which matches the lvQueue row order as last refreshed.
            Request r = (Request)queue[index];
            string err = "";
            bool ok;
            try
            {
                // Short-circuit: the request is deleted only after its data and picture were
                // archived, so a failed archive leaves it queued.
                ok = PICSDatabase.SaveDeletedPatientInfoAndPicture(r.RequestID) && PICSDatabase.DeleteRequest(r.RequestID, ref err);
            }
            catch (Exception x)
            {
                ok = false;
                ShowMessage("The request could not be archived: " + x.Message, "Delete Request", MessageBoxIcon.Error);
            }
            // Logged either way; on success err is normally empty, on failure it holds the delete
            // reason if the delete step ran.
            AuditLogWriter.logMessage((ok ? "Request deleted: " : "Request not deleted: ") + r.RequestID + " " + r.PatientData[1] + " " + err,
                ok ? EnumAuditLogType.INFO : EnumAuditLogType.ERROR, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.REQUEST);
            // Reloads the list so deleted rows disappear and positions close up.
            RefreshQueue();
            return ok;
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            // Cancel is the default button, so pressing Enter does not delete.
            if (lvQueue.SelectedIndices.Count > 0 && Utility.ShowAlwaysOnTopResponseMessage("Delete the request for " +
                lvQueue.SelectedItems[0].Text + "?", "Delete Request", MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.OK)
                DeleteRequest(lvQueue.SelectedIndices[0]);
        }
        #endregion

        #region Submit
        private void btnSubmit_Click(object sender, EventArgs e)
        {
            // Submits the current database state, not the possibly stale list on screen; an empty
            // queue opens no dialog.
            RefreshQueue();
            if (queue.Count == 0)
                return;
            // The worker gets its own copy of the list, so RefreshQueue calls on the UI thread
            // cannot change what it iterates over.
            SubmitRequest.requestList = new ArrayList(queue);
            SubmitRequest.CancelProc = false;
            Thread worker = new Thread(SubmitAll);
            // A background thread does not keep the process alive if the window closes during
            // submission.
            worker.IsBackground = true;
            using (SubmitRequest dialog = new SubmitRequest())
            {
                // The worker starts only once the dialog is shown, so its progress calls find the
                // dialog's controls ready; ShowDialog blocks until the dialog closes.
                dialog.Shown += delegate { worker.Start(); };
                dialog.ShowDialog(this);
            }
            // Shows the statuses and error masks the worker wrote to the database.
            RefreshQueue();
        }

        private void SubmitAll()
        {
            ArrayList list = SubmitRequest.requestList;
            // CancelProc is checked between requests only, so a cancel lets the current request
            // finish its steps.
            for (int row = 0; row < list.Count && !SubmitRequest.CancelProc; row++)
            {
                SubmitOne((Request)list[row], row);
                SubmitRequest.UpdateProgressBar(2, 1, 2);
                // Percent of requests done, by integer division: with 3 requests the rows give 33,
                // 66 and 100.
                SubmitRequest.SetLabelValues(2, ((row + 1) * 100 / list.Count).ToString());
            }
            // Runs after the last request or a cancel; the two flags are passed to the dialog's
            // button state.
            SubmitRequest.SetButtons(false, true);
        }

        /// <summary>
        /// Takes one request through the four steps, showing them on its row of the SubmitRequest
        /// dialog. A failed step leaves the request Pending with the step's bit in its error mask.
        /// </summary>
        public bool SubmitOne(Request r, int row)
        {
            string err = "";
            string cardID = "";
            bool replace = false;
            int step = 1;

            // Attempt count and time are raised before any step, so they are recorded on every
            // outcome, including a dropped request.
            r.AttemptCount++;
            r.LastAttemptDate = DateTime.Now;
            r.LastAttemptByUserNT = ConfigSettings.UserNT;
            SubmitRequest.UpdateProgressBar(1, 0, 1);
            SubmitRequest.SetLabelValues(1, "");
            try
            {
                // sc is NCMDInterface's static connection; without it step 1 fails and the card
                // mask gets bit 0.
                if (NCMDInterface.sc == null)
                    throw new Exception("Not connected to NCMD");
                // A false result means a request for this patient already waits in NCMD; replace
                // reports whether that pending request is to be cancelled first.
                if (!ncmd.CheckForPendingRequests(r.PatientData[1], r.CardData[0], ref replace))
                {
                    // The card request already in NCMD stays, so this one is dropped.
                    r.Status = (int)RequestStatus.Deleted;
                    // Recorded as Deleted with its masks unchanged, so it drops out of the Pending
                    // list.
                    PICSDatabase.UpdateRequestStatus(r.RequestID, RequestStatus.Deleted, r.LastAttemptDate, r.PatientDataError, r.CardDataError, r.AttemptCount, r.LastAttemptByUserNT, ref err);
                    SubmitRequest.SetListViewText(row, 2, "Deleted");
                    AuditLogWriter.logMessage("Request " + r.RequestID + " dropped for the one pending in NCMD: " + r.PatientData[1], EnumAuditLogType.WARNING, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.REQUEST);
                    return false;
                }
                // Cancelling the existing NCMD request is part of step 1, so its failure sets card
                // mask bit 0.
                if (replace && !ncmd.CancelPendingRequests(r.CardData, ref err))
                    throw new Exception(err);
                NextStep(ref step);
                // Step 2: patient data first, since the card written in step 3 belongs to that
                // patient record.
                if (!NCMDInterface.WritePatientData(r.PatientData, r.PatientData.Length, ref err))
                    throw new Exception(err);
                NextStep(ref step);
                // Step 3 returns the new card's ID, used only in the audit message.
                if (!ncmd.WriteCardData(r.CardData, r.CardData.Length, ref cardID, ref replace, ref err, false))
                    throw new Exception(err);
                NextStep(ref step);
                // Step 4 stores Submitted with zeroed masks; a failure here leaves NCMD already
                // holding the card while the request stays queued.
                if (!PICSDatabase.UpdateRequestStatus(r.RequestID, RequestStatus.Submitted, r.LastAttemptDate, 0, 0, r.AttemptCount, r.LastAttemptByUserNT, ref err))
                    throw new Exception(err);
                NextStep(ref step);
                r.Status = (int)RequestStatus.Submitted;
                // The in-memory masks return to the default used for new requests.
                r.PatientDataError = r.CardDataError = Request.DEFAULT_DATA_ERROR;
                SubmitRequest.SetListViewText(row, 2, "Submitted");
                AuditLogWriter.logMessage("Request " + r.RequestID + " submitted as card " + cardID, EnumAuditLogType.INFO, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.REQUEST);
                return true;
            }
            catch (Exception x)
            {
                // Step 2 failures mark the patient mask; others set bit step-1 of the card mask.
                // Example: step 1 gives 1, step 3 gives 4, step 4 gives 8. Bits accumulate over
                // attempts through the OR.
                if (step == 2)
                    r.PatientDataError |= 1;
                else
                    r.CardDataError |= 1L << (step - 1);
                // Written back as Queued with the raised attempt count and masks; its own failure
                // is not checked.
                PICSDatabase.UpdateRequestStatus(r.RequestID, RequestStatus.Queued, r.LastAttemptDate, r.PatientDataError, r.CardDataError, r.AttemptCount, r.LastAttemptByUserNT, ref err);
                // Column 3 gets the reason, and column 2 turns red to flag the row.
                SubmitRequest.SetListViewText(row, 3, x.Message);
                SubmitRequest.SetListViewColor(row, 2, Color.Red);
                AuditLogWriter.logMessage("Request " + r.RequestID + " failed at step " + step + ": " + x.Message, EnumAuditLogType.ERROR, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.REQUEST);
                return false;
            }
        }

        private static void NextStep(ref int step)
        {
            // Advancing the counter before a step runs is what lets the catch block tell which
            // step threw.
            step++;
            SubmitRequest.UpdateProgressBar(1, 1, 2);
            SubmitRequest.SetLabelValues(1, "");
        }
        #endregion

        #region Card history and reissued cards
        private void btnHistory_Click(object sender, EventArgs e)
        {
            Request req = Request.GetSingleton();
            string err = "";
            int count = 0;

            // Needs both a looked-up veteran and an NCMD connection; otherwise the shown text is
            // the missing look-up or the stored NCMD status.
            if (!lookedUp || NCMDInterface.sc == null)
            {
                ShowMessage(lookedUp ? lblNCMD.Text : "Look up a veteran first.", "Card History", MessageBoxIcon.Information);
                return;
            }
            // The count comes from NCMD, separately from the history list, so the two may differ.
            ncmd.GetNumberOfCards(req, ref count);
            lblCards.Text = req.PatientData[1] + ": " + count + " card(s)";
            lvCards.Items.Clear();
            // Each history entry is a pipe-separated row; its pieces fill the Card, Status and
            // Requested columns in order.
            foreach (string card in ncmd.GetCardHistory(req))
                lvCards.Items.Add(new ListViewItem(card.Split('|')));

            // 21 slots, one per PatientFields entry; slots 0 and 1 are the leaf path and name, the
            // rest start blank for GetPatientObject to fill.
            string[] record = new string[21];
            for (int i = 0; i < record.Length; i++)
                record[i] = "";
            record[0] = req.PatientData[0];
            record[1] = req.PatientData[1];
            lvRecord.Items.Clear();
            // On failure the record list stays cleared and err is not shown.
            if (ncmd.GetPatientObject(record, record.Length, ref err))
                ShowFields(lvRecord, PatientFields, record, false);
            // The NCMD photo is saved under the patient's name in NCMDPicturePath and loaded only
            // if the download reported success and the file exists.
            string photo = Path.Combine(Native(ConfigSettings.NCMDPicturePath), req.PatientData[1] + ".jpg");
            pbNCMDPhoto.Image = ncmd.PictureData(req.PatientData[1], photo, ref err) && File.Exists(photo) ? LoadPhoto(photo) : null;
        }

        private string SelectedCard()
        {
            // Column 0 of the history row is the card identifier; null means no selection.
            return lvCards.SelectedItems.Count > 0 ? lvCards.SelectedItems[0].Text : null;
        }

        private void btnCardStatus_Click(object sender, EventArgs e)
        {
            string err = "";
            // One slot per CardStatusFields entry, in the order GetCurrentCardStatus fills them;
            // the ref array is cast back to string[] for display.
            Array values = Array.CreateInstance(typeof(string), CardStatusFields.Length);
            if (SelectedCard() == null)
                return;
            if (ncmd.GetCurrentCardStatus(SelectedCard(), ref values, ref err))
            {
                lvRecord.Items.Clear();
                // Appended without clearing in ShowFields, but the list was just cleared, so only
                // the status rows show.
                ShowFields(lvRecord, CardStatusFields, (string[])values, true);
            }
            else
                ShowMessage(err, "Card Status", MessageBoxIcon.Error);
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
            if (SelectedCard() != null)
            {
                // Success or failure is shown, then the history is reloaded to show the card's new
                // state.
                ShowMessage(ncmd.ResetCard("CN=Cards", SelectedCard()) ? "Card reset for reissue." : "The card could not be reset.", "Reset Card", MessageBoxIcon.Information);
                btnHistory_Click(sender, e);
            }
        }

        private void btnDeactivate_Click(object sender, EventArgs e)
        {
            string err = "";
            if (SelectedCard() != null)
            {
                // The deactivation is recorded under the VistA user name; on failure the NCMD
                // error text is shown instead.
                ShowMessage(ncmd.DeactivateCard("CN=Cards", SelectedCard(), ConfigSettings.UserVistA, ref err) ? "Card deactivated." : err, "Deactivate Card", MessageBoxIcon.Information);
                btnHistory_Click(sender, e);
            }
        }

        private int ShowReissued()
        {
            lvReissued.Items.Clear();
            // Rows are pipe-separated, filling ICN then Card; the returned count lets StartUp
            // decide whether to open this tab.
            foreach (string card in NCMDInterface.CheckForReissuedCards())
                lvReissued.Items.Add(new ListViewItem(card.Split('|')));
            return lvReissued.Items.Count;
        }

        private void btnReissuedRefresh_Click(object sender, EventArgs e)
        {
            if (NCMDInterface.sc == null)
                ShowMessage(lblNCMD.Text, "Reissued Cards", MessageBoxIcon.Information);
            else
                ShowReissued();
        }

        private void btnReissue_Click(object sender, EventArgs e)
        {
            string err = "";
            if (lvReissued.SelectedItems.Count > 0)
            {
                // Column 1 holds the card identifier passed to ReissueCard; the list is reloaded
                // afterwards either way.
                ShowMessage(ncmd.ReissueCard("CN=Cards", lvReissued.SelectedItems[0].SubItems[1].Text, ConfigSettings.UserVistA, ref err) ?
                    "Card reissued." : err, "Reissue Card", MessageBoxIcon.Information);
                ShowReissued();
            }
        }
        #endregion

        private void btnSearch_Click(object sender, EventArgs e)
        {
            // A blank combo choice passes an empty string, and dates go as MM/dd/yyyy text with no
            // time part.
            DataSet log = PICSDatabase.GetAuditLog(cmbType.Text, cmbSeverity.Text, cmbCategory.Text, txtUserNT.Text.Trim(),
                txtUserVistA.Text.Trim(), dtFrom.Value.ToString("MM/dd/yyyy"), dtTo.Value.ToString("MM/dd/yyyy"));
            // A result with no tables clears the grid instead of failing.
            dgAudit.DataSource = log.Tables.Count > 0 ? log.Tables[0] : null;
        }

        private void PICSWorkstationMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            string err = "";
            // Closes the database opened in StartUp when the window goes away; the result is
            // ignored.
            PICSDatabase.CloseDatabase(ref err);
        }

        private static void ShowFields(ListView list, string[] names, string[] values, bool append)
        {
            // values.Length drives the loop, so names must have at least as many entries or the
            // lookup of names[i] throws.
            if (!append)
                list.Items.Clear();
            for (int i = 0; i < values.Length; i++)
                list.Items.Add(new ListViewItem(new string[] { names[i], values[i] }));
        }

        private static void ShowMessage(string text, string caption, MessageBoxIcon icon)
        {
            Utility.ShowAlwaysOnTopMessage(text, caption, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1);
        }

        private static bool IsTrue(string value)
        {
            bool result;
            // Only text that bool.TryParse accepts as true counts; null, blank or "yes" give
            // false.
            return bool.TryParse(value, out result) && result;
        }

        private static string Native(string path)
        {
            // On Windows this leaves the path unchanged; elsewhere backslashes become the platform
            // separator.
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        #region Controls
        private static ListView NewList(Control parent, int x, int y, int width, int height, params string[] columns)
        {
            ListView list = new ListView();
            list.Location = new Point(x, y);
            list.Size = new Size(width, height);
            list.View = View.Details;
            list.FullRowSelect = true;
            list.GridLines = true;
            list.MultiSelect = false;
            list.HideSelection = false;
            foreach (string column in columns)
                list.Columns.Add(column, (width - 24) / columns.Length);
            parent.Controls.Add(list);
            return list;
        }

        private static Button NewButton(Control parent, string text, int x, int y, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.Location = new Point(x, y);
            button.Size = new Size(110, 25);
            button.Click += click;
            parent.Controls.Add(button);
            return button;
        }

        private static T Add<T>(Control parent, T control, int x, int y, int width) where T : Control
        {
            control.Location = new Point(x, y);
            control.Width = width;
            parent.Controls.Add(control);
            return control;
        }

        private static ComboBox NewFilter(Control parent, string label, int x, Type names)
        {
            // The label sits above the combo in the same column.
            Add(parent, new Label(), x, 6, 90).Text = label;
            ComboBox combo = Add(parent, new ComboBox(), x, 24, 90);
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            // The blank first entry is the "any" choice; the rest are the enum names, which is the
            // text btnSearch_Click passes on.
            combo.Items.Add("");
            combo.Items.AddRange(Enum.GetNames(names));
            return combo;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            PictureBox seal = Add(this, new PictureBox(), 8, 4, 32);
            seal.Height = 32;
            seal.SizeMode = PictureBoxSizeMode.Zoom;
            seal.Image = Properties.Resources.seal;
            Add(this, new Label(), 48, 12, 80).Text = "Veteran SSN";
            txtSSN = Add(this, new TextBox(), 130, 9, 120);
            Button lookUp = NewButton(this, "Look Up", 260, 7, new EventHandler(btnLookUp_Click));
            this.AcceptButton = lookUp;
            pbNCMD = Add(this, new PictureBox(), 384, 12, 16);
            pbNCMD.Height = 16;
            pbNCMD.Image = Properties.Resources.broken16;
            lblNCMD = Add(this, new Label(), 404, 4, 388);
            lblNCMD.Height = 32;
            lblNCMD.TextAlign = ContentAlignment.MiddleLeft;

            tabs = Add(this, new TabControl(), 8, 42, 784);
            tabs.Height = 470;
            tabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabRequest = new TabPage("Request");
            tabQueue = new TabPage("Queue");
            tabHistory = new TabPage("Card History");
            tabReissued = new TabPage("Reissued Cards");
            tabAudit = new TabPage("Audit Log");
            tabs.TabPages.AddRange(new TabPage[] { tabRequest, tabQueue, tabHistory, tabReissued, tabAudit });

            lvData = NewList(tabRequest, 6, 6, 480, 430, "Field", "Value");
            pbPhoto = Add(tabRequest, new PictureBox(), 500, 6, 260);
            pbPhoto.Height = 300;
            pbPhoto.BorderStyle = BorderStyle.FixedSingle;
            pbPhoto.SizeMode = PictureBoxSizeMode.Zoom;
            NewButton(tabRequest, "Take Picture", 500, 320, new EventHandler(btnTakePicture_Click));
            NewButton(tabRequest, "Queue Request", 620, 320, new EventHandler(btnQueue_Click));

            lvQueue = NewList(tabQueue, 6, 6, 764, 400, "Name", "Request Date", "Attempts", "Last Attempt", "Errors");
            NewButton(tabQueue, "Details", 6, 412, new EventHandler(btnDetails_Click));
            NewButton(tabQueue, "Delete", 122, 412, new EventHandler(btnDelete_Click));
            NewButton(tabQueue, "Submit", 660, 412, new EventHandler(btnSubmit_Click));

            NewButton(tabHistory, "Show History", 6, 6, new EventHandler(btnHistory_Click));
            lblCards = Add(tabHistory, new Label(), 122, 12, 370);
            lvCards = NewList(tabHistory, 6, 36, 490, 180, "Card", "Status", "Requested");
            NewButton(tabHistory, "Card Status", 6, 222, new EventHandler(btnCardStatus_Click));
            NewButton(tabHistory, "Reset", 122, 222, new EventHandler(btnReset_Click));
            NewButton(tabHistory, "Deactivate", 238, 222, new EventHandler(btnDeactivate_Click));
            lvRecord = NewList(tabHistory, 6, 252, 490, 186, "Field", "Value");
            pbNCMDPhoto = Add(tabHistory, new PictureBox(), 510, 36, 250);
            pbNCMDPhoto.Height = 290;
            pbNCMDPhoto.BorderStyle = BorderStyle.FixedSingle;
            pbNCMDPhoto.SizeMode = PictureBoxSizeMode.Zoom;

            lvReissued = NewList(tabReissued, 6, 6, 764, 400, "ICN", "Card");
            NewButton(tabReissued, "Refresh", 6, 412, new EventHandler(btnReissuedRefresh_Click));
            NewButton(tabReissued, "Reissue", 122, 412, new EventHandler(btnReissue_Click));

            cmbType = NewFilter(tabAudit, "Type", 6, typeof(EnumAuditLogType));
            cmbSeverity = NewFilter(tabAudit, "Severity", 102, typeof(EnumAuditLogSeverity));
            cmbCategory = NewFilter(tabAudit, "Category", 198, typeof(EnumAuditLogCategory));
            Add(tabAudit, new Label(), 294, 6, 80).Text = "NT user";
            txtUserNT = Add(tabAudit, new TextBox(), 294, 24, 80);
            Add(tabAudit, new Label(), 380, 6, 80).Text = "VistA user";
            txtUserVistA = Add(tabAudit, new TextBox(), 380, 24, 80);
            Add(tabAudit, new Label(), 466, 6, 100).Text = "From / To";
            dtFrom = Add(tabAudit, new DateTimePicker(), 466, 24, 100);
            dtFrom.Format = DateTimePickerFormat.Short;
            dtFrom.Value = DateTime.Today.AddDays(-7);
            dtTo = Add(tabAudit, new DateTimePicker(), 572, 24, 100);
            dtTo.Format = DateTimePickerFormat.Short;
            NewButton(tabAudit, "Search", 680, 22, new EventHandler(btnSearch_Click)).Width = 85;
            dgAudit = Add(tabAudit, new DataGridView(), 6, 56, 764);
            dgAudit.Height = 382;
            dgAudit.ReadOnly = true;
            dgAudit.AllowUserToAddRows = false;
            dgAudit.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;

            StatusStrip status = new StatusStrip();
            status.Font = this.Font;
            lblStatus = new ToolStripStatusLabel();
            lblStatus.Spring = true;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            status.Items.Add(lblStatus);
            this.Controls.Add(status);

            this.ClientSize = new Size(800, 540);
            this.Text = "PICS Workstation";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Load += new EventHandler(this.PICSWorkstationMain_Load);
            this.FormClosed += new FormClosedEventHandler(this.PICSWorkstationMain_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
