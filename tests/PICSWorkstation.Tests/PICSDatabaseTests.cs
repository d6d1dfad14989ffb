/*
 * PICSDatabase against the SQL Server stand-in that stubs/SqlServer/start.sh runs: the program's
 * start sequence on a first and a second run, each request and audit job, the rollback of a
 * request that fails half way, and the month and day rules of the two DateDiff queries.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PICSWorkstation;
using Xunit;

/// <summary>
/// Runs PICSDatabase's static methods against a live SQL Server and checks the results two ways:
/// through the class's own read methods, and by querying its tables over the shared
/// PICSDatabase.DatabaseConnection. Most tests first call Open, which repeats the program's start
/// order: check for the database, build it if absent, then open and upgrade. Small helpers build a
/// Request whose fields are all filled from a tag, create it, read it back, list requests by status
/// and run parameterised SQL directly. Answering wraps calls that are expected to show message
/// boxes and closes those boxes, so the test doesn't wait for a click. Where leftover rows or files
/// from earlier runs could match a check, a random tag keeps them out.
/// </summary>
public class PICSDatabaseTests
{
    /// <summary>
    /// Runs job, closing each message box it shows; returns how many it showed.
    /// </summary>
    static int Answering(Action job)
    {
        int boxes = 0;
        // A Windows Forms timer ticks only while a message loop runs, and a modal box runs one. So
        // each tick during job sees the open modal forms, and setting DialogResult ends their
        // ShowDialog so job can go on. The using block disposes the timer once job returns, so
        // boxes shown later are left alone.
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    boxes++;
                    box.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            job();
        }
        return boxes;
    }

    /// <summary>
    /// The start sequence of a run that finds the database installed.
    /// </summary>
    static void Open()
    {
        string err = "";
        if (!PICSDatabase.CheckForDatabase())
            PICSDatabase.BuildInitialDatabase();
        // The && means UpgradeDatabase runs only if OpenDatabase succeeded, and err carries
        // whichever message came from the failing step into the assertion.
        Assert.True(PICSDatabase.OpenDatabase(null, ref err) && PICSDatabase.UpgradeDatabase(ref err), err);
    }

    /// <summary>
    /// Runs a statement on the shared connection with string parameters (name, value, ...).
    /// </summary>
    static object Sql(string sql, params string[] parameters)
    {
        SqlCommand command = new SqlCommand(sql, PICSDatabase.DatabaseConnection);
        // Parameters come in name/value pairs, so the loop steps by two; an odd count makes
        // parameters[i + 1] run past the end. Each value goes in as a string, and SQL Server
        // converts it to the column's type.
        for (int i = 0; i < parameters.Length; i += 2)
            command.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
        return command.ExecuteScalar();
    }

    static string SqlDate(DateTime date)
    {
        // Gives month-first, 24-hour text whatever the machine's culture; for example, 9 September
        // 1999 at 15:00 gives "09/09/1999 15:00:00".
        return date.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    static Request NewRequest(string tag)
    {
        Request r = new Request();
        // The loops give every field a distinct "tag-Pn" or "tag-Cn" value, so a round trip shows
        // any swapped or lost column. The fields set after the loops get fixed values, and the
        // tests compare some of them in their stored form: CardData[10] and [13] come back as
        // DateTime text.
        for (int i = 0; i < r.PatientData.Length; i++)
            r.PatientData[i] = tag + "-P" + i;
        for (int i = 0; i < r.CardData.Length; i++)
            r.CardData[i] = tag + "-C" + i;
        r.PatientData[8] = "07041950";
        r.CardData[9] = "";
        r.CardData[10] = "20250405";
        r.CardData[13] = "20250405103000";
        // ToString uses the current culture, and the round-trip test expects exactly this text
        // back.
        r.CardData[14] = new DateTime(2025, 4, 6, 8, 9, 10).ToString();
        r.CardData[16] = r.CardData[19] = "";
        r.CardData[21] = "0";
        r.LastAttemptByUserNT = "tester";
        return r;
    }

    static int Create(Request r)
    {
        int id = 0;
        string err = "";
        Assert.True(PICSDatabase.CreateRequest(r, true, ref id, ref err), err);
        return id;
    }

    static Request Stored(int id)
    {
        Request r = new Request();
        string err = "";
        // GetRequest fills the passed Request in place; a failed lookup stops the test with err as
        // the message.
        Assert.True(PICSDatabase.GetRequest(id, r, ref err), err);
        return r;
    }

    static ArrayList Listed(EnumRequestStatus status)
    {
        ArrayList list = new ArrayList();
        string err = "";
        Assert.True(PICSDatabase.GetRequests(status, list, ref err), err);
        return list;
    }

    [Fact]
    public void StartSequence_FirstRunBuildsOpensAndUpgrades_SecondRunFindsAndOpens()
    {
        string err = "";
        string version = "";
        string sa, saPassword;
        PICSDatabase.GetSecurityInfoSA(out sa, out saPassword);
        // The test's own connection is closed and every pool cleared first. SQL Server refuses to
        // drop a database that has open connections, and pooled connections stay open after Close.
        PICSDatabase.CloseDatabase(ref err);
        SqlConnection.ClearAllPools();
        using (SqlConnection master = new SqlConnection("server=" + PICSDatabase.PICS_SERVER + ";database=master;uid=" + sa + ";pwd=" + saPassword))
        {
            // As on a machine that never ran the program; either may be missing already.
            master.Open();
            // Each statement has its own try, so a missing database doesn't stop the login from
            // being dropped.
            foreach (string drop in new[] { "DROP DATABASE PICSWorkstation", "DROP LOGIN PICSUser" })
            {
                try
                {
                    new SqlCommand(drop, master).ExecuteNonQuery();
                }
                catch (SqlException)
                {
                }
            }
        }

        // First run: no database, so it is built, opened as PICSUser, upgraded and trimmed.
        Assert.False(PICSDatabase.CheckForDatabase());
        Assert.True(PICSDatabase.BuildInitialDatabase());
        Assert.True(PICSDatabase.CheckForDatabase());
        Assert.True(PICSDatabase.OpenDatabase(null, ref err), err);
        // A freshly built database reports 1.00 until UpgradeDatabase raises it to 1.01.
        Assert.True(PICSDatabase.GetDatabaseVersion(ref version, ref err));
        Assert.Equal("1.00", version);
        Assert.True(PICSDatabase.UpgradeDatabase(ref err), err);
        Assert.True(PICSDatabase.GetDatabaseVersion(ref version, ref err));
        Assert.Equal("1.01", version);
        Assert.True(PICSDatabase.DeleteOldAuditLogEntries(ref err), err);
        Assert.True(PICSDatabase.CloseDatabase(ref err));
        Assert.False(PICSDatabase.IsConnected());

        // Second run: found, opened, and already at 1.01.
        Assert.True(PICSDatabase.CheckForDatabase());
        // An empty name is passed here, where Open passes null; the test expects both to open the
        // default database.
        Assert.True(PICSDatabase.OpenDatabase("", ref err) && PICSDatabase.UpgradeDatabase(ref err), err);
        Assert.True(PICSDatabase.IsConnected());
        Assert.True(PICSDatabase.GetDatabaseVersion(ref version, ref err));
        Assert.Equal("1.01", version);
    }

    [Fact]
    public void CreateRequest_GetRequest_GetRequests_GiveTheRequestBack()
    {
        Open();
        Request older = NewRequest("OLD");
        // The two request dates are one second apart, so the order of the pending list can be
        // checked.
        older.RequestDate = new DateTime(2001, 2, 3, 4, 5, 6);
        Request r = NewRequest(Guid.NewGuid().ToString("N").Substring(0, 8));
        r.RequestDate = new DateTime(2001, 2, 3, 4, 5, 7);
        r.LastAttemptDate = new DateTime(2024, 12, 31, 23, 59, 58);
        // 1L << 40 is 1099511627776, which is beyond the int range, so this checks that the error
        // value keeps all 64 bits.
        r.PatientDataError = 1L << 40;
        r.AttemptCount = 2;
        int olderId = Create(older);
        int id = Create(r);
        // The test expects IDs to grow with each insert, so the later request has the larger ID.
        Assert.True(id > olderId);

        Request back = Stored(id);
        Assert.Equal(id, back.RequestID);
        Assert.Equal((int)EnumRequestStatus.Pending, back.Status);
        Assert.Equal(r.RequestDate, back.RequestDate);
        Assert.Equal(r.LastAttemptDate, back.LastAttemptDate);
        // CardDataError was never set and is expected back as 0L. The long literals matter because
        // object comparison treats int 0 and long 0 as unequal.
        Assert.Equal(new object[] { 1L << 40, 0L, 2, "tester" }, new object[] { back.PatientDataError, back.CardDataError, back.AttemptCount, back.LastAttemptByUserNT });
        Assert.Equal(r.PatientData, back.PatientData);
        // "20250405" comes back as the culture's text for 5 April 2025 at midnight, and
        // "20250405103000" as 10:30:00 on that day.
        Assert.Equal(new DateTime(2025, 4, 5).ToString(), back.CardData[10]);
        Assert.Equal(new DateTime(2025, 4, 5, 10, 30, 0).ToString(), back.CardData[13]);
        Assert.Equal(r.CardData[14], back.CardData[14]);
        Assert.Equal("", back.CardData[9]);
        // Compares the rest of the first 30 card fields one by one, skipping the fields checked
        // above and 16 and 19, which NewRequest set to "".
        foreach (int i in Enumerable.Range(0, 30).Except(new[] { 9, 10, 13, 14, 16, 19 }))
            Assert.Equal(r.CardData[i], back.CardData[i]);

        // Pending requests come oldest first; a missing ID is reported and leaves the request
        // untouched.
        int[] pending = Listed(EnumRequestStatus.Pending).Cast<Request>().Select(q => q.RequestID).ToArray();
        // IndexOf gives -1 for an absent ID. If id were missing, olderId's index (0 or more) is
        // not less than -1, so the check fails; the >= 0 part catches a missing olderId.
        Assert.True(Array.IndexOf(pending, olderId) < Array.IndexOf(pending, id) && Array.IndexOf(pending, olderId) >= 0);
        Request missing = new Request();
        string err = "";
        Assert.False(PICSDatabase.GetRequest(int.MaxValue, missing, ref err));
        Assert.Equal(-1, missing.RequestID);
    }

    [Fact]
    public void CreateRequest_FailingHalfWay_RollsBackEveryRow()
    {
        Open();
        // Joins the three counts as "p/c/r", so one string comparison checks all three tables.
        Func<string> counts = () => Sql("SELECT COUNT(*) FROM PatientData") + "/" + Sql("SELECT COUNT(*) FROM CardData") + "/" + Sql("SELECT COUNT(*) FROM Request");
        string before = counts();

        // No such status: the Request insert fails after the PatientData and CardData inserts.
        Request r = NewRequest("HALF");
        r.Status = 99;
        int id = 0;
        string err = "";
        // Exactly one message box must be shown and closed. The failure sets id to -1 and puts a
        // message in err.
        Assert.Equal(1, Answering(() => Assert.False(PICSDatabase.CreateRequest(r, true, ref id, ref err))));
        Assert.Equal(-1, id);
        Assert.NotEqual("", err);
        // Unchanged counts mean the PatientData and CardData rows written before the failing
        // insert were rolled back too.
        Assert.Equal(before, counts());

        // A request without an ICN fails validation before anything is written.
        r = NewRequest("NOICN");
        r.PatientData[9] = "";
        Assert.Equal(1, Answering(() => Assert.False(PICSDatabase.CreateRequest(r, true, ref id, ref err))));
        Assert.Equal(before, counts());

        // The connection is still usable after the rollback.
        Assert.True(Create(NewRequest("AFTER")) > 0);
    }

    [Fact]
    public void UpdateRequestStatus_MovesTheRequestToAnotherList()
    {
        Open();
        int id = Create(NewRequest("UPD"));
        DateTime attempt = new DateTime(2025, 1, 2, 3, 4, 5);
        string err = "";
        // The errors go in as 4 and 5 and come back as the longs 4L and 5L, while the attempt
        // count stays an int. The expected array uses matching types because object comparison
        // treats int and long as unequal.
        Assert.True(PICSDatabase.UpdateRequestStatus(id, RequestStatus.Submitted, attempt, 4, 5, 6, "other", ref err), err);

        Request back = Stored(id);
        Assert.Equal(new object[] { (int)RequestStatus.Submitted, attempt, 4L, 5L, 6, "other" },
            new object[] { back.Status, back.LastAttemptDate, back.PatientDataError, back.CardDataError, back.AttemptCount, back.LastAttemptByUserNT });
        Assert.Contains(id, Listed(EnumRequestStatus.Submitted).Cast<Request>().Select(q => q.RequestID));
        Assert.DoesNotContain(id, Listed(EnumRequestStatus.Pending).Cast<Request>().Select(q => q.RequestID));
    }

    [Fact]
    public void SaveDeletedPatientInfoAndPicture_ThenDeleteRequest_RemovesAllThreeRows()
    {
        Open();
        Request r = NewRequest("DEL" + Guid.NewGuid().ToString("N").Substring(0, 6));
        // The picture is written at a full path, so the test can later check that the archive step
        // removed it from there.
        r.PatientData[10] = Path.GetFullPath("delete-me.jpg");
        File.WriteAllBytes(r.PatientData[10], new byte[] { 1, 2, 3 });
        int id = Create(r);
        // Both data IDs are read before the delete, because afterwards no Request row links to
        // them.
        object patientId = Sql("SELECT PatientDataID FROM Request WHERE RequestID = " + id);
        object cardId = Sql("SELECT CardDataID FROM Request WHERE RequestID = " + id);

        // As the main window sets and makes them at start: Mono's CreateDirectory and GetFiles
        // need the archive folder's native path.
        ConfigSettings.PicturePath = ConfigSettings.ReadSetting("PicturePath");
        string archive = Path.Combine(ConfigSettings.PicturePath, "Deleted Transactions");
        Directory.CreateDirectory(archive);
        // -1 matches no request, so nothing is archived and false is expected.
        Assert.False(PICSDatabase.SaveDeletedPatientInfoAndPicture(-1));
        Assert.True(PICSDatabase.SaveDeletedPatientInfoAndPicture(id));
        // The archived names contain CardData[23] and the request ID. This pattern matches the
        // card text and the picture, two files in all; the patient text is found below by
        // PatientData[1].
        string[] saved = Directory.GetFiles(archive, "*" + r.CardData[23] + "*" + id + "*");
        Assert.Equal(2, saved.Length);
        // The card text holds the fields joined by '|', with 10 and 13 in their stored DateTime
        // form; TrimEnd drops the trailing line break.
        Assert.Equal(string.Join("|", r.CardData.Select((v, i) => i == 10 ? new DateTime(2025, 4, 5).ToString() : i == 13 ? new DateTime(2025, 4, 5, 10, 30, 0).ToString() : v)),
            File.ReadAllText(saved.Single(f => f.EndsWith("_Card" + id + ".txt"))).TrimEnd());
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(saved.Single(f => f.EndsWith("_" + id + ".jpg"))));
        // The picture was moved, not copied: its bytes are in the archive and the original path is
        // gone.
        Assert.False(File.Exists(r.PatientData[10]));
        Assert.Equal(string.Join("|", r.PatientData),
            File.ReadAllText(Directory.GetFiles(archive, "*" + r.PatientData[1] + "_Patient" + id + ".txt").Single()).TrimEnd());

        string err = "";
        Assert.True(PICSDatabase.DeleteRequest(id, ref err), err);
        Assert.Equal(0, Convert.ToInt32(Sql("SELECT COUNT(*) FROM Request WHERE RequestID = " + id)));
        Assert.Equal(0, Convert.ToInt32(Sql("SELECT COUNT(*) FROM PatientData WHERE PatientDataID = " + patientId)));
        Assert.Equal(0, Convert.ToInt32(Sql("SELECT COUNT(*) FROM CardData WHERE CardDataID = " + cardId)));

        // Deleting it again finds nothing and says so.
        Assert.Equal(1, Answering(() => Assert.False(PICSDatabase.DeleteRequest(id, ref err))));
        Assert.StartsWith("Request not found.", err);
    }

    [Fact]
    public void IncrementRequestCount_InsertsTheDay_ThenAddsToIt()
    {
        Open();
        DateTime day = new DateTime(1999, 9, 9, 15, 0, 0);
        // Deleting the day's row first lets every run start from no row.
        Sql("DELETE FROM RequestCount WHERE RequestDate = @Day", "@Day", SqlDate(day.Date));
        Func<int> count = () => Convert.ToInt32(Sql("SELECT NumberOfRequests FROM RequestCount WHERE RequestDate = @Day", "@Day", SqlDate(day.Date)));
        string err = "";

        // Keyed by date, not time. The first call inserts the row with 3. The second call, at
        // 20:00 on the same date, reaches the same row, and the test expects -2 to leave 4. Adding
        // 0 leaves 4 unchanged.
        Assert.True(PICSDatabase.IncrementRequestCount(day, 3, ref err), err);
        Assert.Equal(3, count());
        Assert.True(PICSDatabase.IncrementRequestCount(day.AddHours(5), -2, ref err), err);
        Assert.Equal(4, count());
        Assert.True(PICSDatabase.IncrementRequestCount(day, 0, ref err), err);
        Assert.Equal(4, count());
    }

    [Fact]
    public void CreateAuditLogEntry_GetAuditLog_FiltersByEachField()
    {
        Open();
        string tag = Guid.NewGuid().ToString("N");
        string err = "";
        Assert.True(PICSDatabase.CreateAuditLogEntry(EnumAuditLogType.WARNING, EnumAuditLogSeverity.HIGH, EnumAuditLogCategory.PIMS, "one\r\nline\t" + tag, "d1", tag, null, ref err), err);
        Assert.True(PICSDatabase.CreateAuditLogEntry(EnumAuditLogType.ERROR, EnumAuditLogSeverity.LOW, EnumAuditLogCategory.NCMD, "two " + tag, "d2", tag, "vista" + tag, ref err), err);
        Assert.True(PICSDatabase.CreateAuditLogEntry(EnumAuditLogType.INFO, EnumAuditLogSeverity.MEDIUM, EnumAuditLogCategory.REQUEST, "three " + tag, "d3", "x" + tag, "vista" + tag, ref err), err);
        string today = DateTime.Today.ToShortDateString();
        // The lambda passes the same date as both range ends and keeps only this test's
        // descriptions, since other runs share the table.
        Func<string, string, string, string, string, string, string[]> log = (type, severity, category, user, vista, date) =>
            PICSDatabase.GetAuditLog(type, severity, category, user, vista, date, date).Tables[0].Rows.Cast<DataRow>()
                .Where(row => ((string)row["Description"]).EndsWith(tag)).Select(row => (string)row["Description"]).ToArray();

        // Filtering by PIMS and the user tag leaves only the first entry.
        DataRow first = PICSDatabase.GetAuditLog("", "", "PIMS", tag, "", today, today).Tables[0].Rows[0];
        // The line break is expected back as one space and the tab as nothing. The null VistA user
        // comes back as "".
        Assert.Equal(new object[] { "WARNING", "HIGH", "PIMS", "one line" + tag, "d1", tag, "" },
            new[] { "Type", "Severity", "Category", "Description", "Details", "UserNT", "UserVistA" }.Select(c => first[c]).ToArray());
        // CreateDate is stamped at creation, so it must lie within two minutes of now.
        Assert.True(Math.Abs(((DateTime)first["CreateDate"] - DateTime.Now).TotalMinutes) < 2);

        Assert.Equal(3, log("", "", "", "", "", today).Length);
        Assert.Equal(new[] { "two " + tag }, log("ERROR", "", "", "", "", today));
        Assert.Equal(new[] { "three " + tag }, log("", "MEDIUM", "", "", "", today));
        Assert.Equal(new[] { "two " + tag }, log("", "", "NCMD", "", "", today));
        // The third entry's user, "x" + tag, is not matched, so the user filter is not a substring
        // match.
        Assert.Equal(2, log("", "", "", tag, "", today).Length);
        Assert.Equal(new[] { "three " + tag, "two " + tag }, log("", "", "", "", "vista" + tag, today).OrderBy(d => d));
        Assert.Empty(log("INFO", "", "", tag, "", today));
        // Yesterday as both range ends excludes all of today's entries.
        Assert.Empty(log("", "", "", "", "", DateTime.Today.AddDays(-1).ToShortDateString()));
    }

    [Fact]
    public void DeleteOldAuditLogEntries_CountsMonthBoundaries()
    {
        Open();
        int months = int.Parse(ConfigSettings.AuditRetentionPeriod);
        DateTime thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        string tag = Guid.NewGuid().ToString("N");
        Action<DateTime, string> add = (created, name) =>
            Sql("INSERT INTO AuditLog (Type, Severity, Category, CreateDate, Description) VALUES (1, 1, 1, @Created, @Name)", "@Created", SqlDate(created), "@Name", name + tag);

        // A second apart, but one is `months` month boundaries back and the other one more.
        add(thisMonth.AddMonths(-months), "kept");
        // For example, if today is 17 June 2025 and months is 3, "kept" is dated 1 March 2025
        // 00:00:00, three month boundaries back. "deleted" is dated 28 February 2025 23:59:59,
        // four boundaries back.
        add(thisMonth.AddMonths(-months).AddSeconds(-1), "deleted");
        string err = "";
        Assert.True(PICSDatabase.DeleteOldAuditLogEntries(ref err), err);
        Func<string, int> rows = name => Convert.ToInt32(Sql("SELECT COUNT(*) FROM AuditLog WHERE Description = @Name", "@Name", name + tag));
        Assert.Equal(new[] { 1, 0 }, new[] { rows("kept"), rows("deleted") });
    }

    [Fact]
    public void GetPendingCountAndDate_CountsAttemptsTwoDayBoundariesBackAsOld()
    {
        Open();
        string count = "", last = "", old = "", err = "";
        Assert.True(PICSDatabase.GetPendingCountAndDate(ref count, ref last, ref old, ref err), err);
        int countBefore = int.Parse(count);
        // old is "" when no pending request counts as old, so the baseline is taken as 0.
        int oldBefore = old == "" ? 0 : int.Parse(old);

        // Both are under two days old, but the second crossed two midnights.
        Request yesterday = NewRequest("DAY1");
        yesterday.LastAttemptDate = DateTime.Today.AddDays(-1);
        Request twoDays = NewRequest("DAY2");
        // For example, if today is 17 June, "yesterday" is 16 June 00:00:00, one midnight back.
        // "twoDays" is 15 June 23:59:59, two midnights back, so only it adds to the old count.
        twoDays.LastAttemptDate = DateTime.Today.AddDays(-1).AddSeconds(-1);
        Create(yesterday);
        Create(twoDays);

        Assert.True(PICSDatabase.GetPendingCountAndDate(ref count, ref last, ref old, ref err), err);
        Assert.Equal(countBefore + 2, int.Parse(count));
        Assert.Equal(oldBefore + 1, int.Parse(old));
        // The latest attempt must be at least yesterday's midnight, since that request is now
        // pending.
        Assert.True(DateTime.Parse(last) >= yesterday.LastAttemptDate);
    }
}
