/*
 * Runs each NCMDInterface job against the DVANCMD stand-in that InitNCMDInterface creates. The
 * stand-in's directory file lasts for the test run (tests/run gives it a fresh one), so every test
 * names its own patients. Audit rows
 * are counted through PICSDatabase.GetAuditLog when the database answers; message boxes are
 * answered by a timer that ticks inside their modal loop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DVANCMD;
using PICSWorkstation;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so the constructor runs before every one of them. It
/// opens the database at most once per run and then reinitialises and sets up NCMD fresh.
/// </summary>
public class NCMDInterfaceTests
{
    /// <summary>
    /// Set when opening fails; the constructor then stops retrying, and Audits returns 0 so no
    /// audit row is expected.
    /// </summary>
    static bool databaseDown = false;
    static Random random = new Random();
    /// <summary>
    /// A singleton, so mode changes made by one test stay until another test changes them back.
    /// </summary>
    NCMDInterface ncmd = NCMDInterface.GetSingleton();
    string err = "";

    public NCMDInterfaceTests()
    {
        // Creates the database first when CheckForDatabase finds none.
        if (!databaseDown && !PICSDatabase.IsConnected())
        {
            if (!PICSDatabase.CheckForDatabase())
                PICSDatabase.BuildInitialDatabase();
            databaseDown = !PICSDatabase.OpenDatabase("", ref err);
        }
        // InitNCMDInterface puts a new SmartCard in NCMDInterface.sc, so a root path emptied by
        // one test does not carry over to the next.
        Assert.True(ncmd.InitNCMDInterface(ref err), err);
        ncmd.SetTestMode(false);
        // Live mode; the true argument also loads the user name and decrypted password, while
        // false changes only the root path.
        ncmd.SetupCMD(true);
    }

    static string NewName()
    {
        // The bounds keep the number at nine digits, so it fits the patient key's number part.
        return random.Next(100000000, 999999999) + "-DOE";
    }

    /// <summary>
    /// Builds the array the NCMD methods take: slot 0 is the container path and the name goes in
    /// the key slot (1 for patients, 23 for cards). Every other slot is empty.
    /// </summary>
    static string[] Slots(int count, string leafPath, int nameSlot, string name)
    {
        string[] values = Enumerable.Repeat("", count).ToArray();
        values[0] = leafPath;
        values[nameSlot] = name;
        return values;
    }

    /// <summary>
    /// Sets only the name, status (slot 12) and location (slot 2) and returns the id WriteCardData
    /// hands back, the name plus -N.
    /// </summary>
    string NewCard(string name, string status, string location = "556")
    {
        string[] card = Slots(30, "CN=Cards", 23, name);
        card[12] = status;
        card[2] = location;
        string id = "";
        bool pending = false;
        // With false a new card with the next number is made; with true the card already named by
        // id is updated.
        Assert.True(ncmd.WriteCardData(card, 30, ref id, ref pending, ref err, false), err);
        return id;
    }

    string[] Status(string id)
    {
        // GetCurrentCardStatus fills 23 values; slot 20 holds the print release status these tests
        // read.
        Array values = new string[23];
        Assert.True(ncmd.GetCurrentCardStatus(id, ref values, ref err), err);
        return (string[])values;
    }

    /// <summary>
    /// Today's NCMD audit rows of the given type and severity whose description holds text.
    /// </summary>
    static int Audits(string text, string type, string severity)
    {
        // With no database there is nothing to count, and Audited then expects no change.
        if (databaseDown)
            return 0;
        // Both date bounds are today, in yyyy-MM-dd form.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        DataSet rows = PICSDatabase.GetAuditLog(type, severity, "NCMD", "", "", today, today);
        // A row counts when the text appears anywhere in its Description.
        return rows.Tables[0].Select().Count(r => r["Description"].ToString().Contains(text));
    }

    static void Audited(string text, string type, string severity, Action job)
    {
        // The count taken before the job means only rows written by the job make the difference of
        // one.
        int before = Audits(text, type, severity);
        job();
        Assert.Equal(before + (databaseDown ? 0 : 1), Audits(text, type, severity));
    }

    /// <summary>
    /// Runs job, pressing answer on the message box it shows; returns the box's caption, or null.
    /// </summary>
    internal static string Answer(DialogResult answer, Action job)
    {
        // Stays null when no modal form appears during the job.
        string caption = null;
        using (Timer timer = new Timer())
        {
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                // Any modal form counts, not only message boxes, and the first one found is taken.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (box != null)
                {
                    caption = box.Text;
                    // Setting DialogResult ends the modal loop with that answer.
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            job();
        }
        // If several boxes appear, the caption of the last one is returned.
        return caption;
    }

    [Fact]
    public void SetupCMD_LoadsCredentialsAndRootPath()
    {
        SmartCard sc = NCMDInterface.sc;
        Assert.Equal(ConfigSettings.NCMDUserName, sc.username);
        // The setting holds the password encrypted, and sc gets the decrypted text.
        Assert.Equal(ncmd.DecryptString(ConfigSettings.NCMDPassword), sc.password);
        Assert.NotEqual(ConfigSettings.NCMDPassword, sc.password);
        Assert.Equal(ConfigSettings.NCMDRootPath, sc.rootPath);

        // In test mode SetupCMD(false) switches only the root path; SetupCMD(true) then switches
        // the user name and password as well.
        ncmd.SetTestMode(true);
        ncmd.SetupCMD(false);
        Assert.Equal(ConfigSettings.NCMDTestRootPath, sc.rootPath);
        Assert.Equal(ConfigSettings.NCMDUserName, sc.username);
        ncmd.SetupCMD(true);
        Assert.Equal(ConfigSettings.NCMDTestUserName, sc.username);
        Assert.Equal(ncmd.DecryptString(ConfigSettings.NCMDTestPassword), sc.password);
        // Back to live mode, because the singleton is shared with later tests.
        ncmd.SetTestMode(false);

        Assert.Equal("1.0.0.0", ncmd.GetVersion());
    }

    [Fact]
    public void InitNCMDInterface_CreatesTheSmartCard_WhichReadsWhatAnEarlierStartWrote()
    {
        // Written before the re-initialisation, so the new SmartCard has to read it from the
        // stored directory file.
        string id = NewCard(NewName(), "P");
        SmartCard earlier = NCMDInterface.sc;
        Assert.True(ncmd.InitNCMDInterface(ref err), err);
        Assert.NotSame(earlier, NCMDInterface.sc);
        // The new SmartCard needs SetupCMD again before it can read anything.
        Assert.True(ncmd.SetupCMD(true));
        Assert.Equal("P", Status(id)[20]);
    }

    [Fact]
    public void WritePatientData_CreatesThenUpdates_GetPatientObjectReadsBack()
    {
        string name = NewName();
        string[] patient = Slots(21, "CN=Veterans", 1, name);
        // These 19 values fill slots 2 to 20; slot 10, the picture path, is left empty.
        string[] fields = { "MR", "JOHN", "Q", "DOE", name.Substring(0, 9), "JR", "07041950", "1012345678V1", "",
            "SPRINGFIELD", "IL", "j@doe.org", "1 MAIN ST", "APT 2", "BLDG 3", "62701", "true", "JOHN Q DOE", "MAX;1" };
        fields.CopyTo(patient, 2);
        Assert.True(NCMDInterface.WritePatientData(patient, 21, ref err), err);

        string[] read = Slots(21, "CN=Veterans", 1, name);
        Assert.True(ncmd.GetPatientObject(read, 21, ref err), err);
        // The read gives "1" where "true" was written, so the flag is stored as a digit.
        patient[18] = "1";
        Assert.Equal(patient, read);

        // Every slot but the city is empty, and the read shows the other fields unchanged, so
        // empty slots do not overwrite stored values.
        string[] update = Slots(21, "CN=Veterans", 1, name);
        update[11] = "CHICAGO";
        Assert.True(NCMDInterface.WritePatientData(update, 21, ref err), err);
        read = Slots(21, "CN=Veterans", 1, name);
        Assert.True(ncmd.GetPatientObject(read, 21, ref err), err);
        patient[11] = "CHICAGO";
        Assert.Equal(patient, read);
    }

    [Fact]
    public void PatientData_Failures()
    {
        // The subtree search finds a patient filed in a sub-container; the update at the leaf fails.
        string name = NewName();
        // Created directly through sc, not through WritePatientData, so the patient sits in a
        // sub-container below CN=Veterans.
        string leaf = "CN=Moved,CN=Veterans";
        Array codes = new[] { 200 };
        Array values = new[] { "JOHN" };
        NCMDInterface.sc.CreatePatientObject(ref leaf, ref name, ref codes, ref values);
        string[] patient = Slots(21, "CN=Veterans", 1, name);
        patient[3] = "JACK";
        // The failed update writes one HIGH error row naming the cn.
        Audited("Error in sc.UpdatePatientObject for cn=" + name, "ERROR", "HIGH",
            () => Assert.False(NCMDInterface.WritePatientData(patient, 21, ref err)));
        // A name that was never written makes GetPatientObject return false.
        Assert.False(ncmd.GetPatientObject(Slots(21, "CN=Veterans", 1, NewName()), 21, ref err));

        NCMDInterface.sc.rootPath = "";
        // Cleared so the assertion below sees only the message from this call.
        err = "";
        Assert.False(NCMDInterface.WritePatientData(patient, 21, ref err));
        Assert.NotEqual("", err);
    }

    [Fact]
    public void PictureData_WritesTheStoredPictureToThePath()
    {
        string name = NewName();
        // Full paths, since the picture is read from and written to these files.
        string source = Path.GetFullPath(name + ".jpg");
        string target = Path.GetFullPath(name + "-out.jpg");
        // A few bytes with the JPEG start and end markers; they come back byte for byte.
        byte[] picture = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
        File.WriteAllBytes(source, picture);
        string[] patient = Slots(21, "CN=Veterans", 1, name);
        patient[3] = "JOHN";
        // Slot 10 holds the picture file path, and its content is stored with the patient.
        patient[10] = source;
        Assert.True(NCMDInterface.WritePatientData(patient, 21, ref err), err);
        // Old content in the target has to be replaced by the stored picture.
        File.WriteAllText(target, "old");
        Assert.True(ncmd.PictureData(name, target, ref err), err);
        Assert.Equal(picture, File.ReadAllBytes(target));

        // A patient without a picture: the old file is gone and the failure audited.
        string other = NewName();
        patient = Slots(21, "CN=Veterans", 1, other);
        patient[3] = "JANE";
        Assert.True(NCMDInterface.WritePatientData(patient, 21, ref err), err);
        Audited("Error in sc.GetPatientProperties", "ERROR", "LOW", () => Assert.False(ncmd.PictureData(other, target, ref err)));
        // The failed call leaves no target file behind.
        Assert.False(File.Exists(target));
        // An unknown patient fails as well.
        Assert.False(ncmd.PictureData(NewName(), target, ref err));
        File.Delete(source);
    }

    [Fact]
    public void WriteCardData_NewAndReissue_GetCurrentCardStatusReadsBack()
    {
        string name = NewName();
        string[] card = Slots(30, "CN=Cards", 23, name);
        card[1] = "SPRINGFIELD VAMC";
        card[2] = "556";
        card[3] = "ST1";
        card[4] = "VISTAUSER";
        card[5] = "Active";
        card[6] = " ";
        card[10] = "2024-03-05";
        card[11] = "DOE,JANE";
        card[12] = "P";
        card[13] = "20240305101500";
        card[22] = "4321";
        card[25] = "12";
        string id = "", id2 = "";
        bool pending = false;
        // Two new writes for the same name get -1 and -2, numbered by the cards already under that
        // name.
        Assert.True(ncmd.WriteCardData(card, 30, ref id, ref pending, ref err, false), err);
        Assert.True(ncmd.WriteCardData(card, 30, ref id2, ref pending, ref err, false), err);
        Assert.Equal(new[] { name + "-1", name + "-2" }, new[] { id, id2 });
        // The status order differs from the write slots. Write slots 1 and 2 come back at 0 and 1,
        // 25 at 2, 22 at 3, 3 at 4 and 6 at 5. Slot 10 comes back at 9 with its dashes removed, 11
        // at 10, 13 at 11, 12 at 20, 4 at 21 and 5 at 22.
        Assert.Equal(new[] { "SPRINGFIELD VAMC", "556", "12", "4321", "ST1", " ", "", "", "", "20240305", "DOE,JANE",
            "20240305101500", "", "", "", "", "", "", "", "", "P", "VISTAUSER", "Active" }, Status(id));

        string[] reissue = Slots(30, "CN=Cards", 23, name);
        reissue[5] = "Reissued";
        reissue[12] = "A";
        // An update sets only the slots given, so the site name written before stays at status[0].
        Assert.True(ncmd.WriteCardData(reissue, 30, ref id, ref pending, ref err, true), err);
        string[] status = Status(id);
        Assert.Equal(new[] { "SPRINGFIELD VAMC", "A", "Reissued" }, new[] { status[0], status[20], status[22] });

        // Only the first NumberOfCardValues slots are sent: slot 22 stays as it was.
        reissue[22] = "9999";
        // A count of 14 covers slots 0 to 13.
        Assert.True(ncmd.WriteCardData(reissue, 14, ref id, ref pending, ref err, true), err);
        Assert.Equal("4321", Status(id)[3]);

        // A card that does not exist: the update fails, err starts with a fixed prefix and a
        // numeric code, and a MEDIUM error is audited.
        string missing = NewName() + "-1";
        Audited("Error in NCMDInterface.WriteCardData for " + missing, "ERROR", "MEDIUM",
            () => Assert.False(ncmd.WriteCardData(reissue, 30, ref missing, ref pending, ref err, true)));
        Assert.StartsWith("Card Data Error - -2147016656: ", err);
        Array values = new string[23];
        // Reading the same missing card fails with a HIGH error.
        Audited("Error in NCMDInterface.GetCurrentCardStatus", "ERROR", "HIGH",
            () => Assert.False(ncmd.GetCurrentCardStatus(missing, ref values, ref err)));
    }

    [Fact]
    public void GetNumberOfCards_AndGetCardHistory_MatchTheNameLiterally()
    {
        // The name now holds * and (, which are special in an LDAP filter.
        string name = NewName().Replace("-", "*(");
        NewCard(name, "P");
        NewCard(name, "C");
        // This third card would match if * were a wildcard; the count of 2 shows the name is
        // matched literally.
        NewCard(name.Replace("*", "X"), "P");
        Request request = new Request();
        request.PatientData[1] = name;
        request.CardData[0] = "CN=Cards";
        int count = -1;
        Assert.True(ncmd.GetNumberOfCards(request, ref count));
        Assert.Equal(2, count);
        string[] card = Slots(30, "CN=Cards", 23, name);
        card[5] = "Active";
        card[13] = "20240305101500";
        string id = name + "-2";
        bool pending = false;
        Assert.True(ncmd.WriteCardData(card, 30, ref id, ref pending, ref err, true), err);
        // Each card becomes id|status|date, with empty fields where the card has none, listed here
        // in card number order.
        Assert.Equal(new List<string> { name + "-1||", name + "-2|Active|20240305101500" }, ncmd.GetCardHistory(request));

        NCMDInterface.sc.rootPath = "";
        // The audit text shows the escaped filter, with * as \2a and ( as \28.
        Audited("Error in NCMDInterface.GetNumberOfCards for cn=" + name.Replace("*", "\\2a").Replace("(", "\\28"), "ERROR", "MEDIUM",
            () => Assert.False(ncmd.GetNumberOfCards(request, ref count)));
        // On failure the count is set to 0 and the history is an empty list.
        Assert.Equal(0, count);
        Audited("Error in NCMDInterface.GetCardHistory", "ERROR", "MEDIUM", () => Assert.Empty(ncmd.GetCardHistory(request)));
    }

    [Fact]
    public void CheckForPendingRequests_NothingPrintingOrPending()
    {
        bool replace = false;
        string name = NewName();
        // M and C cards alone show no box, return true and leave replace false.
        NewCard(name, "M");
        NewCard(name, "C");
        Assert.Null(Answer(DialogResult.OK, () => Assert.True(ncmd.CheckForPendingRequests(name, "CN=Cards", ref replace))));
        Assert.False(replace);

        // An S card shows Already Processing Request and returns false.
        NewCard(name, "S");
        Assert.Equal("Already Processing Request",
            Answer(DialogResult.OK, () => Assert.False(ncmd.CheckForPendingRequests(name, "CN=Cards", ref replace))));

        name = NewName();
        NewCard(name, "P");
        Assert.Equal("Card Already Pending",
            Answer(DialogResult.Cancel, () => Assert.False(ncmd.CheckForPendingRequests(name, "CN=Cards", ref replace))));
        Assert.False(replace);
        // Answering OK returns true and sets replace, so the caller can cancel the pending card.
        Answer(DialogResult.OK, () => Assert.True(ncmd.CheckForPendingRequests(name, "CN=Cards", ref replace)));
        Assert.True(replace);
    }

    [Fact]
    public void CheckForPendingRequests_AFailedSearchIsPassedOn()
    {
        bool replace = false;
        string name = NewName();
        NewCard(name, "S");
        NCMDInterface.sc.rootPath = "";
        // The search failure is audited, no box is shown, and the exception leaves
        // CheckForPendingRequests.
        Audited("Error in NCMDInterface.CheckForPendingRequests for (&(cn=" + name, "ERROR", "MEDIUM",
            () => Assert.Null(Answer(DialogResult.OK,
                () => Assert.ThrowsAny<Exception>(() => ncmd.CheckForPendingRequests(name, "CN=Cards", ref replace)))));
    }

    [Fact]
    public void CancelPendingRequests_DeactivatesOnlyPendingCards()
    {
        string name = NewName();
        // One card for each of the statuses P, S, Z and M.
        string[] ids = { NewCard(name, "P"), NewCard(name, "S"), NewCard(name, "Z"), NewCard(name, "M") };
        string[] card = Slots(30, "CN=Cards", 23, name);
        card[4] = "ISSUER";
        // The Z card gets a success row, and the list below shows both P and Z turned to C while S
        // and M are kept.
        Audited("Card successfully deactivated for " + ids[2], "INFO", "LOW",
            () => Assert.True(ncmd.CancelPendingRequests(card, ref err)));
        Assert.Equal(new[] { "C", "S", "C", "M" }, ids.Select(id => Status(id)[20]));
        string[] status = Status(ids[0]);
        // A deactivated card gets today's date at 9, the issuer from card slot 4 at 10, and
        // Inactive at 22.
        Assert.Equal(new[] { DateTime.Now.ToString("yyyyMMdd"), "ISSUER", "Inactive" }, new[] { status[9], status[10], status[22] });

        // A pending card filed in a sub-container is found but cannot be deactivated at the leaf.
        string leaf = "CN=Old,CN=Cards";
        // The number 9 cannot clash with the four cards made above.
        string old = name + "-9";
        Array codes = new[] { 420 };
        Array values = new[] { "P" };
        NCMDInterface.sc.CreateCardObject(ref leaf, ref old, ref codes, ref values);
        // The failed deactivation is audited and shown in a box with an empty caption, yet the
        // call still returns true.
        Audited("Card deactivation failed for " + old, "ERROR", "MEDIUM",
            () => Assert.Equal("", Answer(DialogResult.OK, () => Assert.True(ncmd.CancelPendingRequests(card, ref err)))));

        NCMDInterface.sc.rootPath = "";
        err = "";
        // With no root path the call returns false and err is filled.
        Assert.False(ncmd.CancelPendingRequests(card, ref err));
        Assert.NotEqual("", err);
    }

    [Fact]
    public void ReissueDeactivateAndResetCard_ThenCheckForReissuedCards()
    {
        // A random location keeps the cards of other tests out of CheckForReissuedCards once
        // LocationNumber is set to it.
        string location = random.Next(10000, 99999).ToString();
        string id = NewCard(NewName(), "M", location);
        Audited("Card successfully reissued for " + id, "INFO", "LOW",
            () => Assert.True(ncmd.ReissueCard("CN=Cards", id, "ISSUER", ref err)));
        string[] status = Status(id);
        // Reissuing sets today's date, the issuer, status P and Request.
        Assert.Equal(new[] { DateTime.Now.ToString("yyyyMMdd"), "ISSUER", "P", "Request" }, new[] { status[9], status[10], status[20], status[22] });
        Assert.True(ncmd.DeactivateCard("CN=Cards", id, "ISSUER", ref err));
        Assert.Equal(new[] { "C", "Inactive" }, new[] { Status(id)[20], Status(id)[22] });

        ConfigSettings.LocationNumber = location;
        // A C card at this location is not listed.
        Assert.Empty(NCMDInterface.CheckForReissuedCards());
        Assert.True(ncmd.ResetCard("CN=Cards", id));
        Assert.Equal("Z", Status(id)[20]);
        // After ResetCard sets Z, the card is listed as "|" followed by its id.
        Assert.Equal(new List<string> { "|" + id }, NCMDInterface.CheckForReissuedCards());

        string missing = NewName() + "-1";
        Audited("Card reissuance failed for " + missing, "ERROR", "MEDIUM",
            () => Assert.False(ncmd.ReissueCard("CN=Cards", missing, "ISSUER", ref err)));
        Audited("Card deactivation failed for " + missing, "ERROR", "MEDIUM",
            () => Assert.False(ncmd.DeactivateCard("CN=Cards", missing, "ISSUER", ref err)));
        // A missing card makes ResetCard return false.
        Assert.False(ncmd.ResetCard("CN=Cards", missing));
        NCMDInterface.sc.rootPath = "";
        // A failed search is audited and gives an empty list.
        Audited("Error in NCMDInterface.CheckForReissuedCards", "ERROR", "MEDIUM", () => Assert.Empty(NCMDInterface.CheckForReissuedCards()));
    }

    [Fact]
    public void GenerateTrackingID_StoredOrNew()
    {
        ConfigSettings.DUZ = "77";
        // A fresh id is MAX; followed by the location number, the DUZ, and 14 digits.
        string fresh = "^MAX;" + ConfigSettings.LocationNumber + "77[0-9]{14}$";
        string name = NewName();
        string[] patient = Slots(21, "CN=Veterans", 1, name);
        patient[3] = "JOHN";
        patient[20] = "MAX;STORED";
        Assert.True(NCMDInterface.WritePatientData(patient, 21, ref err), err);
        // With false the stored id in patient slot 20 is returned; with true a fresh one is made
        // anyway.
        Assert.Equal("MAX;STORED", NCMDInterface.GenerateTrackingID("CN=Veterans", name, false));
        Assert.Matches(fresh, NCMDInterface.GenerateTrackingID("CN=Veterans", name, true));

        name = NewName();
        patient = Slots(21, "CN=Veterans", 1, name);
        patient[3] = "JOHN";
        Assert.True(NCMDInterface.WritePatientData(patient, 21, ref err), err);
        // A patient with no stored id gets a fresh one.
        Assert.Matches(fresh, NCMDInterface.GenerateTrackingID("CN=Veterans", name, false));
        Audited("Error in NCMDInterface.GenerateTrackingID", "ERROR", "HIGH",
            () => Assert.Matches(fresh, NCMDInterface.GenerateTrackingID("CN=Veterans", NewName(), false)));
    }
}
