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
                    ListView detailsListView = new ListView();

                    // Sets the size and location of the list view.
                    detailsListView.Bounds = new Rectangle(new Point(10, 10),
                        new Size(400, 380));

                    // The title uses PatientData[1], the same value validated later as
                    // NameOfPatient.
                    this.Text = "Request Detail For: " + request.PatientData[1];

                    // Set the view to show details. 
                    detailsListView.View = View.Details;
                    // Do not allow the user to edit item text. 
                    detailsListView.LabelEdit = false;
                    // Allow the user to rearrange columns. 
                    detailsListView.AllowColumnReorder = true;
                    // Hide check boxes. 
                    detailsListView.CheckBoxes = false;
                    // Select the item and subitems when selection is made.
                    detailsListView.FullRowSelect = true;
                    // Display grid lines.
                    detailsListView.GridLines = true;
                    // Create columns for the items and subitems.

                    // RequestID
                    err = Utility.IsEmptyOrNull(request.RequestID.ToString());

                    // Every validated row follows this pattern: an empty or null err picks image
                    // 0, the check mark, and any returned text picks image 1, the red cross; both
                    // indices refer to the ImageList built at the end.
                    ListViewItem requestIDItem;
                    if (string.IsNullOrEmpty(err))
                        requestIDItem = new ListViewItem("RequestID", 0);
                    else
                        requestIDItem = new ListViewItem("RequestID", 1);
                    // Subitems must be added in this order, value then message, to line up with
                    // the Value and Format Violation columns added later.
                    requestIDItem.SubItems.Add(request.RequestID.ToString());
                    requestIDItem.SubItems.Add(err);

                    // Status
                    err = Utility.IsEmptyOrNull(request.Status.ToString());
                    ListViewItem requestStatusItem;
                    if (string.IsNullOrEmpty(err))
                        requestStatusItem = new ListViewItem("RequestStatus", 0);
                    else
                        requestStatusItem = new ListViewItem("RequestStatus", 1);
                    requestStatusItem.SubItems.Add(request.Status.ToString());
                    requestStatusItem.SubItems.Add(err);

                    // RequestDate
                    err = Utility.IsThisDate(request.RequestDate.ToShortDateString(), true);
                    // The same date check is used for both request dates and, with the true flag,
                    // for StatusChangeDate and DateOfBirth; only ExpirationDate passes false.
                    ListViewItem requestDateItem;
                    if (string.IsNullOrEmpty(err))
                        requestDateItem = new ListViewItem("RequestDate", 0);
                    else
                        requestDateItem = new ListViewItem("RequestDate", 1);
                    requestDateItem.SubItems.Add(request.RequestDate.ToShortDateString());
                    requestDateItem.SubItems.Add(err);

                    // LastAttemptDate
                    err = Utility.IsThisDate(request.LastAttemptDate.ToShortDateString(), true);
                    ListViewItem lastAttemptDateItem;
                    if (string.IsNullOrEmpty(err))
                        lastAttemptDateItem = new ListViewItem("LastAttemptDate", 0);
                    else
                        lastAttemptDateItem = new ListViewItem("LastAttemptDate", 1);
                    lastAttemptDateItem.SubItems.Add(request.LastAttemptDate.ToShortDateString());
                    lastAttemptDateItem.SubItems.Add(err);

                    // PatientDataError
                    ListViewItem patientDataErrorItem = new ListViewItem("PatientDataError", 2);
                    // Image index 2 is beyond the two images loaded, so this and the other
                    // unvalidated rows show no icon at all, neither check nor cross.
                    patientDataErrorItem.Checked = true;
                    patientDataErrorItem.SubItems.Add(request.PatientDataError.ToString());
                    patientDataErrorItem.SubItems.Add("");

                    // CardDataError
                    ListViewItem cardDataErrorItem = new ListViewItem("CardDataError", 2);
                    cardDataErrorItem.Checked = true;
                    cardDataErrorItem.SubItems.Add(request.CardDataError.ToString());
                    cardDataErrorItem.SubItems.Add("");

                    // LastAttenptByUserNT
                    ListViewItem lastAttemptByUserNTItem = new ListViewItem("LastAttemptByUserNT", 2);
                    lastAttemptByUserNTItem.Checked = true;
                    lastAttemptByUserNTItem.SubItems.Add(request.LastAttemptByUserNT.ToString());
                    lastAttemptByUserNTItem.SubItems.Add("");
					
                    // Pat_LeafPath
                    ListViewItem patLeafPathItem = new ListViewItem("Pat_LeafPath", 2);
                    patLeafPathItem.Checked = true;
                    // PatientData is read by fixed position: 0 is the leaf path, 1 the patient
                    // name, and so on up to 20; the positions must match whatever filled the
                    // array.
                    patLeafPathItem.SubItems.Add(request.PatientData[0]);
                    patLeafPathItem.SubItems.Add("");

                    // NameOfPatient
                    err = Utility.IsEmptyOrNull(request.PatientData[1]); 
                    // The two messages are concatenated, so a name that fails both checks shows
                    // both texts in one cell and any non-empty part turns the row red.
                    err += Utility.CharacterRangeOK(request.PatientData[1], 1, 30);

                    ListViewItem nameOfPatientItem;
                    if (string.IsNullOrEmpty(err))
                        nameOfPatientItem = new ListViewItem("NameOfPatient", 0);
                    else
                        nameOfPatientItem = new ListViewItem("NameOfPatient", 1);
                    nameOfPatientItem.SubItems.Add(request.PatientData[1]);
                    nameOfPatientItem.SubItems.Add(err);
					
                    // NamePrefix
                    err = Utility.CharacterRangeOK(request.PatientData[2], 0, 10);
                    // Bounds 0 and 10 are passed here, where NameOfPatient's range check uses 1
                    // and 30 and FamilyName's uses 1 and 35.
                    ListViewItem namePrefixItem;
                    if (string.IsNullOrEmpty(err))
                        namePrefixItem = new ListViewItem("NamePrefix", 0);
                    else
                        namePrefixItem = new ListViewItem("NamePrefix", 1);
                    namePrefixItem.SubItems.Add(request.PatientData[2]);
                    namePrefixItem.SubItems.Add(err);
					
                    // FirstName
                    err = Utility.CharacterRangeOK(request.PatientData[3], 0, 25);
                    ListViewItem firstNameItem;
                    if (string.IsNullOrEmpty(err))
                        firstNameItem = new ListViewItem("FirstName", 0);
                    else
                        firstNameItem = new ListViewItem("FirstName", 1);
                    firstNameItem.SubItems.Add(request.PatientData[3]);
                    firstNameItem.SubItems.Add(err);
					
                    // MiddleName
                    err = Utility.CharacterRangeOK(request.PatientData[4], 0, 25);
                    ListViewItem middleNameItem;
                    if (string.IsNullOrEmpty(err))
                        middleNameItem = new ListViewItem("MiddleName", 0);
                    else
                        middleNameItem = new ListViewItem("MiddleName", 1);
                    middleNameItem.SubItems.Add(request.PatientData[4]);
                    middleNameItem.SubItems.Add(err);
					
                    // LastName
                    err = Utility.CharacterRangeOK(request.PatientData[5], 1, 35);
                    ListViewItem familyNameItem;
                    if (string.IsNullOrEmpty(err))
                        familyNameItem = new ListViewItem("FamilyName", 0);
                    else
                        familyNameItem = new ListViewItem("FamilyName", 1);
                    familyNameItem.SubItems.Add(request.PatientData[5]);
                    familyNameItem.SubItems.Add(err);
					
                    // SSN
                    err = Utility.CharacterRangeOK(request.PatientData[6], 9, 10);
                    // SSN uses the narrow bounds 9 and 10, the tightest pair after State's 2 and
                    // 2.
                    ListViewItem ssnItem;
                    if (string.IsNullOrEmpty(err))
                        ssnItem = new ListViewItem("SSN", 0);
                    else
                        ssnItem = new ListViewItem("SSN", 1);
                    ssnItem.SubItems.Add(request.PatientData[6]);
                    ssnItem.SubItems.Add(err);
					
                    // NameSuffix
                    err = Utility.CharacterRangeOK(request.PatientData[7], 0, 10);
                    ListViewItem nameSuffixItem;
                    if (string.IsNullOrEmpty(err))
                        nameSuffixItem = new ListViewItem("NameSuffix", 0);
                    else
                        nameSuffixItem = new ListViewItem("NameSuffix", 1);
                    nameSuffixItem.SubItems.Add(request.PatientData[7]);
                    nameSuffixItem.SubItems.Add(err);
					
                    // DateOfBirth
                    err = Utility.IsThisDate(request.PatientData[8], true);
                    ListViewItem dateOfBirthItem;
                    if (string.IsNullOrEmpty(err))
                        dateOfBirthItem = new ListViewItem("DateOfBirth", 0);
                    else
                        dateOfBirthItem = new ListViewItem("DateOfBirth", 1);
                    dateOfBirthItem.SubItems.Add(request.PatientData[8]);
                    dateOfBirthItem.SubItems.Add(err);

                    // ICN
                    err = Utility.CharacterRangeOK(request.PatientData[9], 1, 12);
                    // Twelve nines is the largest number with 12 digits, matching the upper bound
                    // of 12 passed to the range check just above; Int64 is needed because the
                    // value exceeds the int range.
                    Int64 maxValue = 999999999999;
                    // Appended to the range message, so one ICN can report both a range and a size
                    // violation in the same cell.
                    err += Utility.MaxNumberOK(request.PatientData[9], maxValue);

                    ListViewItem patICNItem;
                    if (string.IsNullOrEmpty(err))
                        patICNItem = new ListViewItem("Pat_ICN", 0);
                    else
                        patICNItem = new ListViewItem("Pat_ICN", 1);
                    patICNItem.SubItems.Add(request.PatientData[9]);
                    patICNItem.SubItems.Add(err);
					
                    // PicturePath
                    err = Utility.IsEmptyOrNull(request.PatientData[10]);
                    ListViewItem picturePathItem;
                    if (string.IsNullOrEmpty(err))
                        picturePathItem = new ListViewItem("PicturePath", 0);
                    else
                        picturePathItem = new ListViewItem("PicturePath", 1);
                    picturePathItem.SubItems.Add(request.PatientData[10]);
                    picturePathItem.SubItems.Add(err);

                    // City
                    err = Utility.CharacterRangeOK(request.PatientData[11], 2, 15);
                    // City's lower bound of 2 is higher than the other optional text fields, and
                    // State below requires exactly 2 and 2.
                    ListViewItem cityItem;
                    if (string.IsNullOrEmpty(err))
                        cityItem = new ListViewItem("City", 0);
                    else
                        cityItem = new ListViewItem("City", 1);
                    cityItem.SubItems.Add(request.PatientData[11]);
                    cityItem.SubItems.Add(err);
					
                    // State
                    err = Utility.CharacterRangeOK(request.PatientData[12], 2, 2);
                    ListViewItem stateItem;
                    if (string.IsNullOrEmpty(err))
                        stateItem = new ListViewItem("State", 0);
                    else
                        stateItem = new ListViewItem("State", 1);
                    stateItem.SubItems.Add(request.PatientData[12]);
                    stateItem.SubItems.Add(err);
					
                    // Email
                    err = Utility.CharacterRangeOK(request.PatientData[13], 0, 100);
                    ListViewItem emailItem;
                    if (string.IsNullOrEmpty(err))
                        emailItem = new ListViewItem("Email", 0);
                    else
                        emailItem = new ListViewItem("Email", 1);
                    emailItem.SubItems.Add(request.PatientData[13]);
                    emailItem.SubItems.Add(err);
					
                    // Address1
                    err = Utility.CharacterRangeOK(request.PatientData[14], 1, 35);
                    ListViewItem address1Item;
                    if (string.IsNullOrEmpty(err))
                        address1Item = new ListViewItem("Address1", 0);
                    else
                        address1Item = new ListViewItem("Address1", 1);
                    address1Item.SubItems.Add(request.PatientData[14]);
                    address1Item.SubItems.Add(err);
					
                    // Address2
                    err = Utility.CharacterRangeOK(request.PatientData[15], 0, 30);
                    ListViewItem address2Item;
                    if (string.IsNullOrEmpty(err))
                        address2Item = new ListViewItem("Address2", 0);
                    else
                        address2Item = new ListViewItem("Address2", 1);
                    address2Item.SubItems.Add(request.PatientData[15]);
                    address2Item.SubItems.Add(err);
					
                    // Address3
                    err = Utility.CharacterRangeOK(request.PatientData[16], 0, 30);
                    ListViewItem address3Item;
                    if (string.IsNullOrEmpty(err))
                        address3Item = new ListViewItem("Address3", 0);
                    else
                        address3Item = new ListViewItem("Address3", 1);
                    address3Item.SubItems.Add(request.PatientData[16]);
                    address3Item.SubItems.Add(err);
					
                    // Zip
                    err = Utility.CharacterRangeOK(request.PatientData[17], 5, 10);
                    ListViewItem zipItem;
                    if (string.IsNullOrEmpty(err))
                        zipItem = new ListViewItem("Zip", 0);
                    else
                        zipItem = new ListViewItem("Zip", 1);
                    zipItem.SubItems.Add(request.PatientData[17]);
                    zipItem.SubItems.Add(err);

                    // serviceConnect
                    err = Utility.CheckBoolean(request.PatientData[18]);
                    ListViewItem serviceConnectItem;
                    if (string.IsNullOrEmpty(err))
                        serviceConnectItem = new ListViewItem("ServiceConnect", 0);
                    else
                        serviceConnectItem = new ListViewItem("ServiceConnect", 1);
                    serviceConnectItem.SubItems.Add(request.PatientData[18]);
                    serviceConnectItem.SubItems.Add(err);
				
                    // FullName
                    err = Utility.CharacterRangeOK(request.PatientData[19], 3, 30);
                    ListViewItem fullNameItem;
                    if (string.IsNullOrEmpty(err))
                        fullNameItem = new ListViewItem("FullName", 0);
                    else
                        fullNameItem = new ListViewItem("FullName", 1);
                    fullNameItem.SubItems.Add(request.PatientData[19]);
                    fullNameItem.SubItems.Add(err);
					
                    // Pat_ImageTrackingID
                    ListViewItem imageTrackingIDItem = new ListViewItem("ImageTrackingID", 2);
                    // PatientData[20] is the last patient slot read; card fields continue from
                    // CardData[0].
                    imageTrackingIDItem.Checked = true;
                    imageTrackingIDItem.SubItems.Add(request.PatientData[20]);
                    imageTrackingIDItem.SubItems.Add("");
					
                    // Card_LeafPath
                    ListViewItem cardLeafPathItem = new ListViewItem("Card_LeafPath", 2);
                    // Unlike the neighbouring unvalidated rows this one does not set Checked,
                    // which has no visible effect because CheckBoxes is off.
                    cardLeafPathItem.SubItems.Add(request.CardData[0]);
                    cardLeafPathItem.SubItems.Add("");
					
                    // Location
                    err = Utility.CharacterRangeOK(request.CardData[1], 1, 80);
                    // CardData is read by fixed position from 0 to 29, just as PatientData was;
                    // the indices in this section must match the producer of that array.
                    ListViewItem locationItem;
                    if (string.IsNullOrEmpty(err))
                        locationItem = new ListViewItem("Location", 0);
                    else
                        locationItem = new ListViewItem("Location", 1);
                    locationItem.SubItems.Add(request.CardData[1]);
                    locationItem.SubItems.Add(err);
					
                    // LocationNumber
                    err = Utility.CharacterRangeOK(request.CardData[2], 1, 7);
                    ListViewItem locationNumberItem;
                    if (string.IsNullOrEmpty(err))
                        locationNumberItem = new ListViewItem("Location Number", 0);
                    else
                        locationNumberItem = new ListViewItem("Location Number", 1);
                    locationNumberItem.SubItems.Add(request.CardData[2]);
                    locationNumberItem.SubItems.Add(err);
					
                    // Station
                    err = Utility.CharacterRangeOK(request.CardData[3], 1, 25);
                    ListViewItem stationItem;
                    if (string.IsNullOrEmpty(err))
                        stationItem = new ListViewItem("Station", 0);
                    else
                        stationItem = new ListViewItem("Station", 1);
                    stationItem.SubItems.Add(request.CardData[3]);
                    stationItem.SubItems.Add(err);
					
                    // IssuerVista
                    err = Utility.CharacterRangeOK(request.CardData[4], 1, 40);
                    ListViewItem issuerVistaItem;
                    if (string.IsNullOrEmpty(err))
						issuerVistaItem = new ListViewItem("IssuerVista", 0);
                    else
						issuerVistaItem = new ListViewItem("IssuerVista", 1);
					issuerVistaItem.SubItems.Add(request.CardData[4]);
                    issuerVistaItem.SubItems.Add(err);
					
                    // Status
                    err = Utility.CharacterRangeOK(request.CardData[5], 1, 12);
                    ListViewItem cardStatusItem;
                    if (string.IsNullOrEmpty(err))
                        cardStatusItem = new ListViewItem("Card_Status", 0);
                    else
                        cardStatusItem = new ListViewItem("Card_Status", 1);
                    cardStatusItem.SubItems.Add(request.CardData[5]);
                    cardStatusItem.SubItems.Add(err);
					
                    // Version
                    err = Utility.CharacterRangeOK(request.CardData[6], 0, 4);
                    ListViewItem versionItem;
                    if (string.IsNullOrEmpty(err))
                        versionItem = new ListViewItem("Version", 0);
                    else
                        versionItem = new ListViewItem("Version", 1);
                    versionItem.SubItems.Add(request.CardData[6]);
                    versionItem.SubItems.Add(err);
					
                    // Type
                    err = Utility.CharacterRangeOK(request.CardData[7], 0, 10);
                    ListViewItem typeItem;
                    if (string.IsNullOrEmpty(err))
                        typeItem = new ListViewItem("Type", 0);
                    else
                        typeItem = new ListViewItem("Type", 1);
                    typeItem.SubItems.Add(request.CardData[7]);
                    typeItem.SubItems.Add(err);
					
                    // Manufacturer
                    err = Utility.CharacterRangeOK(request.CardData[8], 0, 15);
                    ListViewItem manufacturerItem;
                    if (string.IsNullOrEmpty(err))
                        manufacturerItem = new ListViewItem("Manufacturer", 0);
                    else
                        manufacturerItem = new ListViewItem("Manufacturer", 1);
                    manufacturerItem.SubItems.Add(request.CardData[8]);
                    manufacturerItem.SubItems.Add(err);
					
                    // ExpirationDate
                    err = Utility.IsThisDate(request.CardData[9], false);
                    // ExpirationDate is the only date checked with the false flag; the other date
                    // fields pass true.
                    ListViewItem expirationDateItem;
                    if (string.IsNullOrEmpty(err))
                        expirationDateItem = new ListViewItem("ExpirationDate", 0);
                    else
                        expirationDateItem = new ListViewItem("ExpirationDate", 1);
                    expirationDateItem.SubItems.Add(request.CardData[9]);
                    expirationDateItem.SubItems.Add(err);
					
                    // StatusChangeDate
                    err = Utility.IsThisDate(request.CardData[10], true);
                    ListViewItem statusChangeDateItem;
                    if (string.IsNullOrEmpty(err))
                        statusChangeDateItem = new ListViewItem("StatusChangeDate", 0);
                    else
                        statusChangeDateItem = new ListViewItem("StatusChangeDate", 1);
                    statusChangeDateItem.SubItems.Add(request.CardData[10]);
                    statusChangeDateItem.SubItems.Add(err);
					
                    // StatusChangeBy
                    err = Utility.CharacterRangeOK(request.CardData[11], 1, 40);
                    ListViewItem statusChangeByItem;
                    if (string.IsNullOrEmpty(err))
                        statusChangeByItem = new ListViewItem("StatusChangeBy", 0);
                    else
                        statusChangeByItem = new ListViewItem("StatusChangeBy", 1);
                    statusChangeByItem.SubItems.Add(request.CardData[11]);
                    statusChangeByItem.SubItems.Add(err);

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

                    ListViewItem printReleaseStatusItem;
                    if (string.IsNullOrEmpty(err))
                        printReleaseStatusItem = new ListViewItem("PrintReleaseStatus", 0);
                    else
                        printReleaseStatusItem = new ListViewItem("PrintReleaseStatus", 1);
                    printReleaseStatusItem.SubItems.Add(request.CardData[12]);
                    printReleaseStatusItem.SubItems.Add(err);

                    // workstationReqDate
                    string workstationReqDate = "";
                    // Parse failures are expected input, not errors: an unparsable, empty or null
                    // CardData[13] is caught and leaves the field blank.
                    try
                    {
                        // DateTime.Parse follows the current culture, so the same stored text can
                        // parse on one workstation and fail on another.
                        DateTime wsrd = DateTime.Parse(request.CardData[13]);
                        // The value is reformatted rather than shown as stored; HH is the 24-hour
                        // clock, so a time of 14:07:09 becomes 140709 at the end of the string.
                        workstationReqDate = wsrd.ToString("yyyyMMddHHmmss");
                    }
                    catch
                    {
                        // Resetting to empty is what drives the red cross below; this row's status
                        // depends on whether parsing succeeded, not on a Utility check.
                        workstationReqDate = "";
                    }
					
                    ListViewItem workstationRequestDateItem;
                    // A non-empty reformatted string means parsing succeeded, giving the check
                    // mark.
                    if (workstationReqDate != "")
                        workstationRequestDateItem = new ListViewItem("WorkStationRequestDate", 0);
                    else
                        workstationRequestDateItem = new ListViewItem("WorkStationRequestDate", 1);
                    workstationRequestDateItem.SubItems.Add(workstationReqDate);
                    // The message column stays blank even when parsing fails; only the icon
                    // signals the problem.
                    workstationRequestDateItem.SubItems.Add("");

                    // RequestFileDate
                    ListViewItem requestFileDateItem = new ListViewItem("RequestFileDate", 2);
                    requestFileDateItem.Checked = true;
                    requestFileDateItem.SubItems.Add(request.CardData[14]);
                    requestFileDateItem.SubItems.Add("");
					
                    // RequestFileName
                    ListViewItem requestFileNameItem = new ListViewItem("RequestFileName", 2);
                    requestFileNameItem.Checked = true;
                    requestFileNameItem.SubItems.Add(request.CardData[15]);
                    requestFileNameItem.SubItems.Add("");

                    // ACKReceiptDate
                    ListViewItem ackReceiptDateItem = new ListViewItem("ACKReceiptDate", 2);
                    ackReceiptDateItem.Checked = true;
                    ackReceiptDateItem.SubItems.Add(request.CardData[16]);
                    ackReceiptDateItem.SubItems.Add("");
					
                    // AckFilename
                    ListViewItem ackFilenameItem = new ListViewItem("AckFilename", 2);
                    ackFilenameItem.Checked = true;
                    ackFilenameItem.SubItems.Add(request.CardData[17]);
                    ackFilenameItem.SubItems.Add("");
					
                    // AcceptRejectCode
                    ListViewItem acceptRejectCodeItem = new ListViewItem("AcceptRejectCode", 2);
                    acceptRejectCodeItem.Checked = true;
                    acceptRejectCodeItem.SubItems.Add(request.CardData[18]);
                    acceptRejectCodeItem.SubItems.Add("");
					
                    // CompletedDate
                    ListViewItem completedDateItem = new ListViewItem("CompletedDate", 2);
                    completedDateItem.Checked = true;
                    completedDateItem.SubItems.Add(request.CardData[19]);
                    completedDateItem.SubItems.Add("");
					
                    // CompletedFilename
                    ListViewItem completedFilenameItem = new ListViewItem("CompletedFilename", 2);
                    completedFilenameItem.Checked = true;
                    completedFilenameItem.SubItems.Add(request.CardData[20]);
                    completedFilenameItem.SubItems.Add("");
					
                    // TransmitAttempts
                    ListViewItem transmitAttemptsItem = new ListViewItem("TransmitAttempts", 2);
                    transmitAttemptsItem.Checked = true;
                    transmitAttemptsItem.SubItems.Add(request.CardData[21]);
                    transmitAttemptsItem.SubItems.Add("");

                    // VetDFN
                    err = request.CardData[22].Length == 0 ? "Invalid data: " + request.CardData[22] : "";
                    // VetDFN passes only when it has at least one character; its message column
                    // shows the error text, like the similar rows that follow.
                    ListViewItem vetDFNItem;
                    if (string.IsNullOrEmpty(err))
                        vetDFNItem = new ListViewItem("VetDFN", 0);
                    else
                        vetDFNItem = new ListViewItem("VetDFN", 1);
                    vetDFNItem.Checked = true;
                    // Checked is set here on a validated row as well, still invisible because
                    // CheckBoxes is off.
                    vetDFNItem.SubItems.Add(request.CardData[22]);
                    vetDFNItem.SubItems.Add(err);
					
                    // NameOfCard
                    err = request.CardData[23].Length == 0 ? "Invalid data: " + request.CardData[23] : "";
                    ListViewItem nameOfCardItem;
                    if (string.IsNullOrEmpty(err))
                        nameOfCardItem = new ListViewItem("NameOfCard", 0);
                    else
                        nameOfCardItem = new ListViewItem("NameOfCard", 1);
                    nameOfCardItem.SubItems.Add(request.CardData[23]);
                    nameOfCardItem.SubItems.Add(err);
					
                    // Card_ICN
                    err = Utility.CharacterRangeOK(request.CardData[24], 1, 12);
                    // Reuses maxValue with the same twelve-nines limit, so Card_ICN is held to the
                    // same rules as Pat_ICN.
                    maxValue = 999999999999;
                    err += Utility.MaxNumberOK(request.CardData[24], maxValue);

                    ListViewItem cardICNItem;
                    if (string.IsNullOrEmpty(err))
                        cardICNItem = new ListViewItem("Card_ICN", 0);
                    else
                        cardICNItem = new ListViewItem("Card_ICN", 1);
                    cardICNItem.SubItems.Add(request.CardData[24]);
                    cardICNItem.SubItems.Add(err);
					
                    // VISN
                    err = request.CardData[25].Length == 0 ? "Invalid data: " + request.CardData[25] : "";
                    ListViewItem visnItem;
                    if (string.IsNullOrEmpty(err))
                        visnItem = new ListViewItem("VISN", 0);
                    else
                        visnItem = new ListViewItem("VISN", 1);
                    visnItem.SubItems.Add(request.CardData[25]);
                    visnItem.SubItems.Add(err);
					
                    // IssuerNT
                    err = string.IsNullOrEmpty(request.CardData[26]) ? "Invalid data: " + request.CardData[26] : "";
                    // IssuerNT is tested with string.IsNullOrEmpty rather than Length, so a null
                    // value also takes the red cross instead of raising an exception.
                    ListViewItem issuerNTItem;
                    if (string.IsNullOrEmpty(err))
                        issuerNTItem = new ListViewItem("IssuerNT", 0);
                    else
                        issuerNTItem = new ListViewItem("IssuerNT", 1);
                    issuerNTItem.Checked = true;
                    issuerNTItem.SubItems.Add(request.CardData[26]);
                    issuerNTItem.SubItems.Add(err);
					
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
                    ListViewItem powItem;
                    if (string.IsNullOrEmpty(err))
                        powItem = new ListViewItem("POW", 0);
                    else
                        powItem = new ListViewItem("POW", 1);
                    powItem.SubItems.Add(request.CardData[27]);
                    powItem.SubItems.Add(err);
					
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
                    ListViewItem purpleHeartItem;
                    if (string.IsNullOrEmpty(err))
                        purpleHeartItem = new ListViewItem("Purple Heart", 0);
                    else
                        purpleHeartItem = new ListViewItem("Purple Heart", 1);
                    purpleHeartItem.SubItems.Add(request.CardData[28]);
                    purpleHeartItem.SubItems.Add(err);
					
                    // ClientVersion
                    err = request.CardData[29].Length == 0 ? "Invalid data: " + request.CardData[29] : "";
                    ListViewItem clientVersionItem;
                    if (string.IsNullOrEmpty(err))
                        clientVersionItem = new ListViewItem("ClientVersion", 0);
                    else
                        clientVersionItem = new ListViewItem("ClientVersion", 1);
                    clientVersionItem.SubItems.Add(request.CardData[29]);
                    clientVersionItem.SubItems.Add(err);

                    // Add the columns to the ColumnHeader object.
                    detailsListView.Columns.Add("Element", 100, HorizontalAlignment.Left);
                    // Column widths 100, 150 and 145 total 395, which fits inside the
                    // 400-pixel-wide list set at the top.
                    detailsListView.Columns.Add("Value", 150, HorizontalAlignment.Left);
                    detailsListView.Columns.Add("Format Violation", 145, HorizontalAlignment.Left);
					
                    // Add the ListViewItem objects to the ListView.
                    detailsListView.Items.AddRange(new ListViewItem[] { requestIDItem, requestStatusItem, requestDateItem, lastAttemptDateItem, patientDataErrorItem, cardDataErrorItem, lastAttemptByUserNTItem, patLeafPathItem, nameOfPatientItem, namePrefixItem,
																	  firstNameItem, middleNameItem, familyNameItem, ssnItem, nameSuffixItem, dateOfBirthItem, patICNItem, picturePathItem, cityItem, stateItem,
																	  emailItem, address1Item, address2Item, address3Item, zipItem, serviceConnectItem, fullNameItem, imageTrackingIDItem, cardLeafPathItem, locationItem,
																	  locationNumberItem, stationItem, issuerVistaItem, cardStatusItem, versionItem, typeItem, manufacturerItem, expirationDateItem, statusChangeDateItem, statusChangeByItem,
																	  printReleaseStatusItem, workstationRequestDateItem, requestFileDateItem, requestFileNameItem, ackReceiptDateItem, ackFilenameItem, acceptRejectCodeItem, completedDateItem,
																	  completedFilenameItem, transmitAttemptsItem, vetDFNItem, nameOfCardItem, cardICNItem, visnItem, issuerNTItem, powItem, purpleHeartItem, clientVersionItem });
					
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
                    detailsListView.SmallImageList = imageList;
					
                    // Add the listview to the form.
                    Controls.Add(detailsListView);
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
