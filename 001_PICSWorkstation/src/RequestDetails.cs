/*
 * Builds a read-only details window for one card request picked by position from a list the parent
 * form hands in. The constructor stores the position and the list; when the form loads, the code
 * walks the list, finds the request at that position and builds a three-column ListView of element
 * name, value and format violation. Each checked field runs through a Utility check or a fixed set
 * of allowed codes, and an empty result picks the check-mark image while any text picks the red
 * cross. Fields shown without a check use image index 2. The list is built only once, at load.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace PICSWorkstation
{
	/// <summary>
	/// A modal-style window with minimize and maximize disabled; all of its content is built in
	/// code at load time rather than by the designer.
	/// </summary>
	public class RequestDetails : System.Windows.Forms.Form
	{
		/// <summary>
		/// Zero-based position in myRequests of the request to display; set once through
		/// ValueFromParent before the form loads.
		/// </summary>
		private int myPlace;
		/// <summary>
		/// The parent's list of Request objects; only the reference is stored, so changes the
		/// parent makes to the list before Load are what get displayed.
		/// </summary>
		private ArrayList myRequests;

		/// <summary>
		/// Container released in Dispose; InitializeComponent here never assigns it, only a built
		/// list view's image list does, so Dispose's null check matters.
		/// </summary>
		private System.ComponentModel.IContainer components;



		/// <summary>
		/// Only stores its arguments; nothing is read from them until the Load event, so
		/// initialValue may be out of range without failing here.
		/// </summary>
		public RequestDetails(int initialValue, ArrayList request)
		{
			// Must run first because it wires the Load handler that builds the view from the two
			// values stored below.
			InitializeComponent();

			// Set through the write-only properties so a caller could also assign them after
			// construction, as long as it does so before the form is shown.
			ValueFromParent = initialValue;
			ArrayListFromParent = request;
		}

		/// <summary>
		/// Write-only: the form never exposes the chosen position back to the caller.
		/// </summary>
		public int ValueFromParent
		{
			set
			{
				myPlace = value;
			}
		}

		/// <summary>
		/// Write-only; the list is expected to hold only Request objects, because the foreach in
		/// CreateMyListView casts each element to Request.
		/// </summary>
		public ArrayList ArrayListFromParent
		{
			set
			{
				myRequests = value;
			}
		}

		/// <summary>
		/// Load fires when the form is first shown, so the list view is built once per form
		/// instance.
		/// </summary>
		private void RequestDetails_Load(object sender, System.EventArgs e)
		{
			CreateMyListView();
		}

		/// <summary>
		/// Finds the request at myPlace and builds one row per stored field, validating each as it
		/// goes; if myPlace matches no position, no list view is added and the form stays blank
		/// with its designer title.
		/// </summary>
		private void CreateMyListView()
		{
			// Holds the position of the current request, refreshed on every pass of the loop.
			int i = 0;
            string err = "";

			// The whole list is walked even though only one entry is shown; with 5 requests and
			// myPlace 2, all five are visited but only the third builds a view.
			foreach (Request request in myRequests)
			{
				// IndexOf returns the first position whose element equals the request, so a
				// request stored twice reports its first index on both passes and can match
				// myPlace twice.
				i = myRequests.IndexOf(request);

                // Everything below runs only for the selected request; every other pass of the
                // loop does nothing.
                if (i == myPlace)
                {
                    // Create a new ListView control. 
                    ListView firstListView = new ListView();

                    // Sets the size and location of listView1.
                    firstListView.Bounds = new Rectangle(new Point(10, 10),
                        new Size(400, 380));

                    // The title uses PatientData[1], the same value validated later as
                    // NameOfPatient.
                    this.Text = "Request Detail For: " + request.PatientData[1];

                    // Set the view to show details. 
                    firstListView.View = View.Details;
                    // Do not allow the user to edit item text. 
                    firstListView.LabelEdit = false;
                    // Allow the user to rearrange columns. 
                    firstListView.AllowColumnReorder = true;
                    // Hide check boxes. 
                    firstListView.CheckBoxes = false;
                    // Select the item and subitems when selection is made.
                    firstListView.FullRowSelect = true;
                    // Display grid lines.
                    firstListView.GridLines = true;
                    // Create columns for the items and subitems.

                    // RequestID
                    err = Utility.IsEmptyOrNull(request.RequestID.ToString());

                    // Every validated row follows this pattern: an empty or null err picks image
                    // 0, the check mark, and any returned text picks image 1, the red cross; both
                    // indices refer to the ImageList built at the end.
                    ListViewItem item0;
                    if (string.IsNullOrEmpty(err))
                        item0 = new ListViewItem("RequestID", 0);
                    else
                        item0 = new ListViewItem("RequestID", 1);
                    // Subitems must be added in this order, value then message, to line up with
                    // the Value and Format Violation columns added later.
                    item0.SubItems.Add(request.RequestID.ToString());
                    item0.SubItems.Add(err);

                    // Status
                    err = Utility.IsEmptyOrNull(request.Status.ToString());
                    ListViewItem item1;
                    if (string.IsNullOrEmpty(err))
                        item1 = new ListViewItem("RequestStatus", 0);
                    else
                        item1 = new ListViewItem("RequestStatus", 1);
                    item1.SubItems.Add(request.Status.ToString());
                    item1.SubItems.Add(err);

                    // RequestDate
                    err = Utility.IsThisDate(request.RequestDate.ToShortDateString(), true);
                    // The same date check is used for both request dates and, with the true flag,
                    // for StatusChangeDate and DateOfBirth; only ExpirationDate passes false.
                    ListViewItem item2;
                    if (string.IsNullOrEmpty(err))
                        item2 = new ListViewItem("RequestDate", 0);
                    else
                        item2 = new ListViewItem("RequestDate", 1);
                    item2.SubItems.Add(request.RequestDate.ToShortDateString());
                    item2.SubItems.Add(err);

                    // LastAttemptDate
                    err = Utility.IsThisDate(request.LastAttemptDate.ToShortDateString(), true);
                    ListViewItem item3;
                    if (string.IsNullOrEmpty(err))
                        item3 = new ListViewItem("LastAttemptDate", 0);
                    else
                        item3 = new ListViewItem("LastAttemptDate", 1);
                    item3.SubItems.Add(request.LastAttemptDate.ToShortDateString());
                    item3.SubItems.Add(err);

                    // PatientDataError
                    ListViewItem item4 = new ListViewItem("PatientDataError", 2);
                    // Image index 2 is beyond the two images loaded, so this and the other
                    // unvalidated rows show no icon at all, neither check nor cross.
                    item4.Checked = true;
                    item4.SubItems.Add(request.PatientDataError.ToString());
                    item4.SubItems.Add("");

                    // CardDataError
                    ListViewItem item5 = new ListViewItem("CardDataError", 2);
                    item5.Checked = true;
                    item5.SubItems.Add(request.CardDataError.ToString());
                    item5.SubItems.Add("");

                    // LastAttenptByUserNT
                    ListViewItem item6 = new ListViewItem("LastAttemptByUserNT", 2);
                    item6.Checked = true;
                    item6.SubItems.Add(request.LastAttemptByUserNT.ToString());
                    item6.SubItems.Add("");
					
                    // Pat_LeafPath
                    ListViewItem item7 = new ListViewItem("Pat_LeafPath", 2);
                    item7.Checked = true;
                    // PatientData is read by fixed position: 0 is the leaf path, 1 the patient
                    // name, and so on up to 20; the positions must match whatever filled the
                    // array.
                    item7.SubItems.Add(request.PatientData[0]);
                    item7.SubItems.Add("");

                    // NameOfPatient
                    err = Utility.IsEmptyOrNull(request.PatientData[1]); 
                    // The two messages are concatenated, so a name that fails both checks shows
                    // both texts in one cell and any non-empty part turns the row red.
                    err += Utility.CharacterRangeOK(request.PatientData[1], 1, 30);

                    ListViewItem item8;
                    if (string.IsNullOrEmpty(err))
                        item8 = new ListViewItem("NameOfPatient", 0);
                    else
                        item8 = new ListViewItem("NameOfPatient", 1);
                    item8.SubItems.Add(request.PatientData[1]);
                    item8.SubItems.Add(err);
					
                    // NamePrefix
                    err = Utility.CharacterRangeOK(request.PatientData[2], 0, 10);
                    // Bounds 0 and 10 are passed here, where NameOfPatient's range check uses 1
                    // and 30 and FamilyName's uses 1 and 35.
                    ListViewItem item9;
                    if (string.IsNullOrEmpty(err))
                        item9 = new ListViewItem("NamePrefix", 0);
                    else
                        item9 = new ListViewItem("NamePrefix", 1);
                    item9.SubItems.Add(request.PatientData[2]);
                    item9.SubItems.Add(err);
					
                    // FirstName
                    err = Utility.CharacterRangeOK(request.PatientData[3], 0, 25);
                    ListViewItem item10;
                    if (string.IsNullOrEmpty(err))
                        item10 = new ListViewItem("FirstName", 0);
                    else
                        item10 = new ListViewItem("FirstName", 1);
                    item10.SubItems.Add(request.PatientData[3]);
                    item10.SubItems.Add(err);
					
                    // MiddleName
                    err = Utility.CharacterRangeOK(request.PatientData[4], 0, 25);
                    ListViewItem item11;
                    if (string.IsNullOrEmpty(err))
                        item11 = new ListViewItem("MiddleName", 0);
                    else
                        item11 = new ListViewItem("MiddleName", 1);
                    item11.SubItems.Add(request.PatientData[4]);
                    item11.SubItems.Add(err);
					
                    // LastName
                    err = Utility.CharacterRangeOK(request.PatientData[5], 1, 35);
                    ListViewItem item12;
                    if (string.IsNullOrEmpty(err))
                        item12 = new ListViewItem("FamilyName", 0);
                    else
                        item12 = new ListViewItem("FamilyName", 1);
                    item12.SubItems.Add(request.PatientData[5]);
                    item12.SubItems.Add(err);
					
                    // SSN
                    err = Utility.CharacterRangeOK(request.PatientData[6], 9, 10);
                    // SSN uses the narrow bounds 9 and 10, the tightest pair after State's 2 and
                    // 2.
                    ListViewItem item13;
                    if (string.IsNullOrEmpty(err))
                        item13 = new ListViewItem("SSN", 0);
                    else
                        item13 = new ListViewItem("SSN", 1);
                    item13.SubItems.Add(request.PatientData[6]);
                    item13.SubItems.Add(err);
					
                    // NameSuffix
                    err = Utility.CharacterRangeOK(request.PatientData[7], 0, 10);
                    ListViewItem item14;
                    if (string.IsNullOrEmpty(err))
                        item14 = new ListViewItem("NameSuffix", 0);
                    else
                        item14 = new ListViewItem("NameSuffix", 1);
                    item14.SubItems.Add(request.PatientData[7]);
                    item14.SubItems.Add(err);
					
                    // DateOfBirth
                    err = Utility.IsThisDate(request.PatientData[8], true);
                    ListViewItem item15;
                    if (string.IsNullOrEmpty(err))
                        item15 = new ListViewItem("DateOfBirth", 0);
                    else
                        item15 = new ListViewItem("DateOfBirth", 1);
                    item15.SubItems.Add(request.PatientData[8]);
                    item15.SubItems.Add(err);

                    // ICN
                    err = Utility.CharacterRangeOK(request.PatientData[9], 1, 12);
                    // Twelve nines is the largest number with 12 digits, matching the upper bound
                    // of 12 passed to the range check just above; Int64 is needed because the
                    // value exceeds the int range.
                    Int64 maxValue = 999999999999;
                    // Appended to the range message, so one ICN can report both a range and a size
                    // violation in the same cell.
                    err += Utility.MaxNumberOK(request.PatientData[9], maxValue);

                    ListViewItem item16;
                    if (string.IsNullOrEmpty(err))
                        item16 = new ListViewItem("Pat_ICN", 0);
                    else
                        item16 = new ListViewItem("Pat_ICN", 1);
                    item16.SubItems.Add(request.PatientData[9]);
                    item16.SubItems.Add(err);
					
                    // PicturePath
                    err = Utility.IsEmptyOrNull(request.PatientData[10]);
                    ListViewItem item17;
                    if (string.IsNullOrEmpty(err))
                        item17 = new ListViewItem("PicturePath", 0);
                    else
                        item17 = new ListViewItem("PicturePath", 1);
                    item17.SubItems.Add(request.PatientData[10]);
                    item17.SubItems.Add(err);

                    // City
                    err = Utility.CharacterRangeOK(request.PatientData[11], 2, 15);
                    // City's lower bound of 2 is higher than the other optional text fields, and
                    // State below requires exactly 2 and 2.
                    ListViewItem item18;
                    if (string.IsNullOrEmpty(err))
                        item18 = new ListViewItem("City", 0);
                    else
                        item18 = new ListViewItem("City", 1);
                    item18.SubItems.Add(request.PatientData[11]);
                    item18.SubItems.Add(err);
					
                    // State
                    err = Utility.CharacterRangeOK(request.PatientData[12], 2, 2);
                    ListViewItem item19;
                    if (string.IsNullOrEmpty(err))
                        item19 = new ListViewItem("State", 0);
                    else
                        item19 = new ListViewItem("State", 1);
                    item19.SubItems.Add(request.PatientData[12]);
                    item19.SubItems.Add(err);
					
                    // Email
                    err = Utility.CharacterRangeOK(request.PatientData[13], 0, 100);
                    ListViewItem item20;
                    if (string.IsNullOrEmpty(err))
                        item20 = new ListViewItem("Email", 0);
                    else
                        item20 = new ListViewItem("Email", 1);
                    item20.SubItems.Add(request.PatientData[13]);
                    item20.SubItems.Add(err);
					
                    // Address1
                    err = Utility.CharacterRangeOK(request.PatientData[14], 1, 35);
                    ListViewItem item21;
                    if (string.IsNullOrEmpty(err))
                        item21 = new ListViewItem("Address1", 0);
                    else
                        item21 = new ListViewItem("Address1", 1);
                    item21.SubItems.Add(request.PatientData[14]);
                    item21.SubItems.Add(err);
					
                    // Address2
                    err = Utility.CharacterRangeOK(request.PatientData[15], 0, 30);
                    ListViewItem item22;
                    if (string.IsNullOrEmpty(err))
                        item22 = new ListViewItem("Address2", 0);
                    else
                        item22 = new ListViewItem("Address2", 1);
                    item22.SubItems.Add(request.PatientData[15]);
                    item22.SubItems.Add(err);
					
                    // Address3
                    err = Utility.CharacterRangeOK(request.PatientData[16], 0, 30);
                    ListViewItem item23;
                    if (string.IsNullOrEmpty(err))
                        item23 = new ListViewItem("Address3", 0);
                    else
                        item23 = new ListViewItem("Address3", 1);
                    item23.SubItems.Add(request.PatientData[16]);
                    item23.SubItems.Add(err);
					
                    // Zip
                    err = Utility.CharacterRangeOK(request.PatientData[17], 5, 10);
                    ListViewItem item24;
                    if (string.IsNullOrEmpty(err))
                        item24 = new ListViewItem("Zip", 0);
                    else
                        item24 = new ListViewItem("Zip", 1);
                    item24.SubItems.Add(request.PatientData[17]);
                    item24.SubItems.Add(err);

                    // serviceConnect
                    err = Utility.CheckBoolean(request.PatientData[18]);
                    ListViewItem item25;
                    if (string.IsNullOrEmpty(err))
                        item25 = new ListViewItem("ServiceConnect", 0);
                    else
                        item25 = new ListViewItem("ServiceConnect", 1);
                    item25.SubItems.Add(request.PatientData[18]);
                    item25.SubItems.Add(err);
				
                    // FullName
                    err = Utility.CharacterRangeOK(request.PatientData[19], 3, 30);
                    ListViewItem item26;
                    if (string.IsNullOrEmpty(err))
                        item26 = new ListViewItem("FullName", 0);
                    else
                        item26 = new ListViewItem("FullName", 1);
                    item26.SubItems.Add(request.PatientData[19]);
                    item26.SubItems.Add(err);
					
                    // Pat_ImageTrackingID
                    ListViewItem item27 = new ListViewItem("ImageTrackingID", 2);
                    // PatientData[20] is the last patient slot read; card fields continue from
                    // CardData[0].
                    item27.Checked = true;
                    item27.SubItems.Add(request.PatientData[20]);
                    item27.SubItems.Add("");
					
                    // Card_LeafPath
                    ListViewItem item28 = new ListViewItem("Card_LeafPath", 2);
                    // Unlike the neighbouring unvalidated rows this one does not set Checked,
                    // which has no visible effect because CheckBoxes is off.
                    item28.SubItems.Add(request.CardData[0]);
                    item28.SubItems.Add("");
					
                    // Location
                    err = Utility.CharacterRangeOK(request.CardData[1], 1, 80);
                    // CardData is read by fixed position from 0 to 29, just as PatientData was;
                    // the indices in this section must match the producer of that array.
                    ListViewItem item29;
                    if (string.IsNullOrEmpty(err))
                        item29 = new ListViewItem("Location", 0);
                    else
                        item29 = new ListViewItem("Location", 1);
                    item29.SubItems.Add(request.CardData[1]);
                    item29.SubItems.Add(err);
					
                    // LocationNumber
                    err = Utility.CharacterRangeOK(request.CardData[2], 1, 7);
                    ListViewItem item30;
                    if (string.IsNullOrEmpty(err))
                        item30 = new ListViewItem("Location Number", 0);
                    else
                        item30 = new ListViewItem("Location Number", 1);
                    item30.SubItems.Add(request.CardData[2]);
                    item30.SubItems.Add(err);
					
                    // Station
                    err = Utility.CharacterRangeOK(request.CardData[3], 1, 25);
                    ListViewItem item31;
                    if (string.IsNullOrEmpty(err))
                        item31 = new ListViewItem("Station", 0);
                    else
                        item31 = new ListViewItem("Station", 1);
                    item31.SubItems.Add(request.CardData[3]);
                    item31.SubItems.Add(err);
					
                    // IssuerVista
                    err = Utility.CharacterRangeOK(request.CardData[4], 1, 40);
                    ListViewItem item32;
                    if (string.IsNullOrEmpty(err))
						item32 = new ListViewItem("IssuerVista", 0);
                    else
						item32 = new ListViewItem("IssuerVista", 1);
					item32.SubItems.Add(request.CardData[4]);
                    item32.SubItems.Add(err);
					
                    // Status
                    err = Utility.CharacterRangeOK(request.CardData[5], 1, 12);
                    ListViewItem item33;
                    if (string.IsNullOrEmpty(err))
                        item33 = new ListViewItem("Card_Status", 0);
                    else
                        item33 = new ListViewItem("Card_Status", 1);
                    item33.SubItems.Add(request.CardData[5]);
                    item33.SubItems.Add(err);
					
                    // Version
                    err = Utility.CharacterRangeOK(request.CardData[6], 0, 4);
                    ListViewItem item34;
                    if (string.IsNullOrEmpty(err))
                        item34 = new ListViewItem("Version", 0);
                    else
                        item34 = new ListViewItem("Version", 1);
                    item34.SubItems.Add(request.CardData[6]);
                    item34.SubItems.Add(err);
					
                    // Type
                    err = Utility.CharacterRangeOK(request.CardData[7], 0, 10);
                    ListViewItem item35;
                    if (string.IsNullOrEmpty(err))
                        item35 = new ListViewItem("Type", 0);
                    else
                        item35 = new ListViewItem("Type", 1);
                    item35.SubItems.Add(request.CardData[7]);
                    item35.SubItems.Add(err);
					
                    // Manufacturer
                    err = Utility.CharacterRangeOK(request.CardData[8], 0, 15);
                    ListViewItem item36;
                    if (string.IsNullOrEmpty(err))
                        item36 = new ListViewItem("Manufacturer", 0);
                    else
                        item36 = new ListViewItem("Manufacturer", 1);
                    item36.SubItems.Add(request.CardData[8]);
                    item36.SubItems.Add(err);
					
                    // ExpirationDate
                    err = Utility.IsThisDate(request.CardData[9], false);
                    // ExpirationDate is the only date checked with the false flag; the other date
                    // fields pass true.
                    ListViewItem item37;
                    if (string.IsNullOrEmpty(err))
                        item37 = new ListViewItem("ExpirationDate", 0);
                    else
                        item37 = new ListViewItem("ExpirationDate", 1);
                    item37.SubItems.Add(request.CardData[9]);
                    item37.SubItems.Add(err);
					
                    // StatusChangeDate
                    err = Utility.IsThisDate(request.CardData[10], true);
                    ListViewItem item38;
                    if (string.IsNullOrEmpty(err))
                        item38 = new ListViewItem("StatusChangeDate", 0);
                    else
                        item38 = new ListViewItem("StatusChangeDate", 1);
                    item38.SubItems.Add(request.CardData[10]);
                    item38.SubItems.Add(err);
					
                    // StatusChangeBy
                    err = Utility.CharacterRangeOK(request.CardData[11], 1, 40);
                    ListViewItem item39;
                    if (string.IsNullOrEmpty(err))
                        item39 = new ListViewItem("StatusChangeBy", 0);
                    else
                        item39 = new ListViewItem("StatusChangeBy", 1);
                    item39.SubItems.Add(request.CardData[11]);
                    item39.SubItems.Add(err);

                    // PrintReleaseStatus
                    switch (request.CardData[12])
                    {
                        // Only these eight single-letter codes pass; comparison is case-sensitive,
                        // so "p" falls to the default branch.
                        case "P":
                        case "H":
                        case "C":
                        case "S":
                        case "A":
                        case "M":
                        case "E":
                        case "R":
                            err = "";
                            break;
                        default:
                            // For a value of "X" this yields "Invalid data: X"; a null value also
                            // lands here, since a string switch with no null case uses default,
                            // giving "Invalid data: " with nothing after it.
                            err = "Invalid data: " + request.CardData[12];
                            break;
                    }

                    ListViewItem item40;
                    if (string.IsNullOrEmpty(err))
                        item40 = new ListViewItem("PrintReleaseStatus", 0);
                    else
                        item40 = new ListViewItem("PrintReleaseStatus", 1);
                    item40.SubItems.Add(request.CardData[12]);
                    item40.SubItems.Add(err);

                    // worksationReqDate
                    string worksationReqDate = "";
                    // Parse failures are expected input, not errors: an unparsable, empty or null
                    // CardData[13] is caught and leaves the field blank.
                    try
                    {
                        // DateTime.Parse follows the current culture, so the same stored text can
                        // parse on one workstation and fail on another.
                        DateTime wsrd = DateTime.Parse(request.CardData[13]);
                        // The value is reformatted rather than shown as stored; HH is the 24-hour
                        // clock, so a time of 14:07:09 becomes 140709 at the end of the string.
                        worksationReqDate = wsrd.ToString("yyyyMMddHHmmss");
                    }
                    catch
                    {
                        // Resetting to empty is what drives the red cross below; this row's status
                        // depends on whether parsing succeeded, not on a Utility check.
                        worksationReqDate = "";
                    }
					
                    ListViewItem item41;
                    // A non-empty reformatted string means parsing succeeded, giving the check
                    // mark.
                    if (worksationReqDate != "")
                        item41 = new ListViewItem("WorkStationRequestDate", 0);
                    else
                        item41 = new ListViewItem("WorkStationRequestDate", 1);
                    item41.SubItems.Add(worksationReqDate);
                    // The message column stays blank even when parsing fails; only the icon
                    // signals the problem.
                    item41.SubItems.Add("");

                    // RequestFileDate
                    ListViewItem item42 = new ListViewItem("RequestFileDate", 2);
                    item42.Checked = true;
                    item42.SubItems.Add(request.CardData[14]);
                    item42.SubItems.Add("");
					
                    // RequestFileName
                    ListViewItem item43 = new ListViewItem("RequestFileName", 2);
                    item43.Checked = true;
                    item43.SubItems.Add(request.CardData[15]);
                    item43.SubItems.Add("");

                    // ACKReceiptDate
                    ListViewItem item44 = new ListViewItem("ACKReceiptDate", 2);
                    item44.Checked = true;
                    item44.SubItems.Add(request.CardData[16]);
                    item44.SubItems.Add("");
					
                    // AckFilename
                    ListViewItem item45 = new ListViewItem("AckFilename", 2);
                    item45.Checked = true;
                    item45.SubItems.Add(request.CardData[17]);
                    item45.SubItems.Add("");
					
                    // AcceptRejectCode
                    ListViewItem item46 = new ListViewItem("AcceptRejectCode", 2);
                    item46.Checked = true;
                    item46.SubItems.Add(request.CardData[18]);
                    item46.SubItems.Add("");
					
                    // CompletedDate
                    ListViewItem item47 = new ListViewItem("CompletedDate", 2);
                    item47.Checked = true;
                    item47.SubItems.Add(request.CardData[19]);
                    item47.SubItems.Add("");
					
                    // CompletedFilename
                    ListViewItem item48 = new ListViewItem("CompletedFilename", 2);
                    item48.Checked = true;
                    item48.SubItems.Add(request.CardData[20]);
                    item48.SubItems.Add("");
					
                    // TransmitAttempts
                    ListViewItem item49 = new ListViewItem("TransmitAttempts", 2);
                    item49.Checked = true;
                    item49.SubItems.Add(request.CardData[21]);
                    item49.SubItems.Add("");

                    // VetDFN
                    err = request.CardData[22].Length == 0 ? "Invalid data: " + request.CardData[22] : "";
                    // VetDFN passes only when it has at least one character; its message column
                    // shows the error text, like the similar rows that follow.
                    ListViewItem item50;
                    if (string.IsNullOrEmpty(err))
                        item50 = new ListViewItem("VetDFN", 0);
                    else
                        item50 = new ListViewItem("VetDFN", 1);
                    item50.Checked = true;
                    // Checked is set here on a validated row as well, still invisible because
                    // CheckBoxes is off.
                    item50.SubItems.Add(request.CardData[22]);
                    item50.SubItems.Add(err);
					
                    // NameOfCard
                    err = request.CardData[23].Length == 0 ? "Invalid data: " + request.CardData[23] : "";
                    ListViewItem item51;
                    if (string.IsNullOrEmpty(err))
                        item51 = new ListViewItem("NameOfCard", 0);
                    else
                        item51 = new ListViewItem("NameOfCard", 1);
                    item51.SubItems.Add(request.CardData[23]);
                    item51.SubItems.Add(err);
					
                    // Card_ICN
                    err = Utility.CharacterRangeOK(request.CardData[24], 1, 12);
                    // Reuses maxValue with the same twelve-nines limit, so Card_ICN is held to the
                    // same rules as Pat_ICN.
                    maxValue = 999999999999;
                    err += Utility.MaxNumberOK(request.CardData[24], maxValue);

                    ListViewItem item52;
                    if (string.IsNullOrEmpty(err))
                        item52 = new ListViewItem("Card_ICN", 0);
                    else
                        item52 = new ListViewItem("Card_ICN", 1);
                    item52.SubItems.Add(request.CardData[24]);
                    item52.SubItems.Add(err);
					
                    // VISN
                    err = request.CardData[25].Length == 0 ? "Invalid data: " + request.CardData[25] : "";
                    ListViewItem item53;
                    if (string.IsNullOrEmpty(err))
                        item53 = new ListViewItem("VISN", 0);
                    else
                        item53 = new ListViewItem("VISN", 1);
                    item53.SubItems.Add(request.CardData[25]);
                    item53.SubItems.Add(err);
					
                    // IssuerNT
                    err = string.IsNullOrEmpty(request.CardData[26]) ? "Invalid data: " + request.CardData[26] : "";
                    // IssuerNT is tested with string.IsNullOrEmpty rather than Length, so a null
                    // value also takes the red cross instead of raising an exception.
                    ListViewItem item54;
                    if (string.IsNullOrEmpty(err))
                        item54 = new ListViewItem("IssuerNT", 0);
                    else
                        item54 = new ListViewItem("IssuerNT", 1);
                    item54.Checked = true;
                    item54.SubItems.Add(request.CardData[26]);
                    item54.SubItems.Add(err);
					
                    // POW
                    switch (request.CardData[27])
                    {
                        // POW and Purple Heart accept the same four values, and the empty string
                        // is one of them, so a blank flag passes.
                        case "P":
                        case "N":
                        case "Y":
                        case "":
                            err = "";
                            break;
                        default:
                            err = "Invalid data: " + request.CardData[27];
                            break;
                    }
                    ListViewItem item55;
                    if (string.IsNullOrEmpty(err))
                        item55 = new ListViewItem("POW", 0);
                    else
                        item55 = new ListViewItem("POW", 1);
                    item55.SubItems.Add(request.CardData[27]);
                    item55.SubItems.Add(err);
					
                    // purple heart
                    switch (request.CardData[28])
                    {
                        case "P":
                        case "N":
                        case "Y":
                        case "":
                            err = "";
                            break;
                        default:
                            err = "Invalid data: " + request.CardData[28];
                            break;
                    }
                    ListViewItem item56;
                    if (string.IsNullOrEmpty(err))
                        item56 = new ListViewItem("Purple Heart", 0);
                    else
                        item56 = new ListViewItem("Purple Heart", 1);
                    item56.SubItems.Add(request.CardData[28]);
                    item56.SubItems.Add(err);
					
                    // ClientVersion
                    err = request.CardData[29].Length == 0 ? "Invalid data: " + request.CardData[29] : "";
                    ListViewItem item57;
                    if (string.IsNullOrEmpty(err))
                        item57 = new ListViewItem("ClientVersion", 0);
                    else
                        item57 = new ListViewItem("ClientVersion", 1);
                    item57.SubItems.Add(request.CardData[29]);
                    item57.SubItems.Add(err);

                    // Add the columns to the ColumnHeader object.
                    firstListView.Columns.Add("Element", 100, HorizontalAlignment.Left);
                    // Column widths 100, 150 and 145 total 395, which fits inside the
                    // 400-pixel-wide list set at the top.
                    firstListView.Columns.Add("Value", 150, HorizontalAlignment.Left);
                    firstListView.Columns.Add("Format Violation", 145, HorizontalAlignment.Left);
					
                    // Add the ListViewItem objects to the ListView.
                    firstListView.Items.AddRange(new ListViewItem[] { item0, item1, item2, item3, item4, item5, item6, item7, item8, item9,
																	  item10, item11, item12, item13, item14, item15, item16, item17, item18, item19,
																	  item20, item21, item22, item23, item24, item25, item26, item27, item28, item29,
																	  item30, item31, item32, item33, item34, item35, item36, item37, item38, item39,
																	  item40, item41, item42, item43, item44, item45, item46, item47,
																	  item48, item49, item50, item51, item52, item53, item54, item55, item56, item57 });
					
                    // Images; the image list goes into components, which Dispose releases.
                    components = new System.ComponentModel.Container();
                    ImageList imageList = new ImageList(components);
                    // Images are added in a fixed order that defines the indices: this first one
                    // becomes index 0, the check mark every passing row asks for.
                    imageList.Images.Add(Image.FromStream(this.GetType().Assembly.GetManifestResourceStream("PICSWorkstation.Resources.checkmark.bmp")));
                    // Second image, index 1, the red cross used by every failing row; swapping
                    // these two lines would invert every status icon.
                    imageList.Images.Add(Image.FromStream(this.GetType().Assembly.GetManifestResourceStream("PICSWorkstation.Resources.redxSquare2.bmp")));
                    // Assigned after the items are added; ListView resolves image indices when
                    // drawing, so the order does not matter for display.
                    firstListView.SmallImageList = imageList;
					
                    // Add the listview to the form.
                    Controls.Add(firstListView);
                }
			}
		}
		#region Protected Method Section
		/// <summary>
		/// Standard designer dispose: managed components are released only when called with
		/// disposing true, then the base form cleans up its own handle.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// When called from a finalizer, disposing is false and the managed container is left
			// alone.
			if( disposing )
			{
				// Guards against components never having been created, which is the case here
				// when no list view was built.
				if (components != null) 
				{
					components.Dispose();
				}
			}
			// Always called, whatever the flag, so the base Form releases its window resources.
			base.Dispose( disposing );
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RequestDetails));
			this.SuspendLayout();
			// 
			// RequestDetails
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(439, 409);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "RequestDetails";
			this.Text = "Request Details";
			this.Load += new System.EventHandler(this.RequestDetails_Load);
			this.ResumeLayout(false);

		}
		#endregion

	}
}
