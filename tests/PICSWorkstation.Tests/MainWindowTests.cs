/*
 * Drives PICSWorkstationMain through lookup, queueing, deleting, the details view and submission.
 * Each step is checked in the Request, the stored rows, the archive folder and the directory
 * entries it leaves. Every test body runs inside Answering, whose timer closes message boxes and
 * records their captions. Boxes checks and clears the captions expected so far, and any caption
 * left at the end fails the test. Started opens the window and needs the database; Queued looks a
 * veteran up and writes a blank photo to TempPhoto before queueing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PICSWorkstation;
using Xunit;
using ADS_SCOPE = ActiveDs.__MIDL___MIDL_itf_ads_0000_0021;

public class MainWindowTests
{
    /// <summary>
    /// Captions of the message boxes closed while the test body ran.
    /// </summary>
    List<string> boxes = new List<string>();

    /// <summary>
    /// Runs the test body on this thread, closing each message box it opens, so that a box the
    /// test did not expect fails the test instead of blocking it.
    /// </summary>
    void Answering(Action body)
    {
        // A Windows Forms timer ticks through the message loop, which a modal box runs itself, so
        // the handler still fires while a box blocks body.
        using (Timer timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                // Boxes are picked out by the run-time type name of the form. ToList copies the
                // set first because Close changes Application.OpenForms during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    boxes.Add(box.Text);
                    box.Close();
                }
            };
            timer.Start();
            body();
        }
        // Reached only if body returns; a box whose caption no Boxes call expected fails the test
        // here.
        Assert.Empty(boxes);
    }

    /// <summary>
    /// Checks that the boxes since the last check had these captions.
    /// </summary>
    void Boxes(params string[] captions)
    {
        // Order and count must match exactly. Clearing afterwards means later checks, and the
        // final empty check in Answering, see only newer boxes.
        Assert.Equal(captions, boxes);
        boxes.Clear();
    }

    static PICSWorkstationMain Started()
    {
        PICSWorkstationMain window = new PICSWorkstationMain();
        // The assertion below stops the test early when StartUp leaves the database closed.
        window.StartUp();
        Assert.True(PICSDatabase.IsConnected());
        return window;
    }

    /// <summary>
    /// Looks the veteran up, gives him a photo and queues the request; returns it as queued.
    /// </summary>
    static Request Queued(PICSWorkstationMain window, string ssn)
    {
        // LookUp fills the Request singleton, as the first test checks.
        Assert.True(window.LookUp(ssn));
        // A blank 60 by 80 JPEG at TempPhoto serves as the new photo; after queueing TempPhoto no
        // longer exists.
        using (Bitmap photo = new Bitmap(60, 80))
            photo.Save(PICSWorkstationMain.TempPhoto, ImageFormat.Jpeg);
        // QueueRequest returns the new RequestID, or -1 when it refuses.
        int id = window.QueueRequest();
        Assert.True(id > 0);
        // Single fails if the id is missing from the queue or appears in it twice.
        return window.Queue.Cast<Request>().Single(r => r.RequestID == id);
    }

    static Request Stored(int id)
    {
        // Reads the row from the database, not from the window's queue, so the test sees what was
        // saved.
        Request r = new Request();
        string err = "";
        Assert.True(PICSDatabase.GetRequest(id, r, ref err));
        return r;
    }

    [Fact]
    public void LookUp_FillsTheRequestFromPims_AndShowsPimsMessageForAnUnknownSSN() => Answering(() =>
    {
        PICSWorkstationMain window = Started();
        Request req = Request.GetSingleton();
        Assert.True(window.LookUp("987654321"));
        // The key slot joins the looked-up number and last name.
        Assert.Equal("987654321-DOE", req.PatientData[1]);
        Assert.Equal(new[] { "JANE", "DOE", "03151962", "1098765432", "MADISON" },
            new[] { req.PatientData[3], req.PatientData[5], req.PatientData[8], req.PatientData[9], req.PatientData[11] });
        // CardData[23] repeats the patient key, CardData[24] holds the MPI and CardData[2] the
        // site number.
        Assert.Equal(new[] { "P", "987654321-DOE", "1098765432", "607" },
            new[] { req.CardData[12], req.CardData[23], req.CardData[24], req.CardData[2] });

        // Clears the captions seen so far so the next check covers only the failed lookup.
        Boxes();
        // An unknown number shows PimsMsg in a box captioned PIMS, returns false and empties the
        // key slot.
        Assert.False(window.LookUp("000000001"));
        Boxes("PIMS");
        Assert.Equal("Unable to find veteran in the database", req.PimsMsg);
        Assert.Equal("", req.PatientData[1]);
    });

    [Fact]
    public void QueueAndDelete_StoreTheRequestAndArchiveItsPhoto() => Answering(() =>
    {
        PICSWorkstationMain window = Started();
        Request r = Queued(window, "555443333");
        Assert.Equal("555443333-SMITH", r.PatientData[1]);
        // After queueing, PatientData[10] holds the stored photo's path, and TempPhoto has been
        // moved away.
        Assert.True(File.Exists(r.PatientData[10]));
        Assert.False(File.Exists(PICSWorkstationMain.TempPhoto));
        Assert.Equal((int)EnumRequestStatus.Pending, r.Status);

        // Without a new photo nothing more is queued.
        int count = window.Queue.Count;
        Boxes();
        // TempPhoto was used by the first queue, so this call returns -1, shows the Queue Request
        // box and adds nothing.
        Assert.Equal(-1, window.QueueRequest());
        Boxes("Queue Request");
        Assert.Equal(count, window.Queue.Count);

        // The folder listing taken before the delete lets the test count only the files this
        // delete adds.
        string archive = Path.Combine(ConfigSettings.PicturePath, "Deleted Transactions");
        string[] archived = Directory.GetFiles(archive);
        Assert.True(window.DeleteRequest(window.Queue.IndexOf(r)));
        Boxes();
        Assert.DoesNotContain(window.Queue.Cast<Request>(), q => q.RequestID == r.RequestID);
        Assert.False(File.Exists(r.PatientData[10]));
        // The delete adds three new files: the photo, the patient text file, and a third that is
        // not checked by name.
        archived = Directory.GetFiles(archive).Except(archived).Select(Path.GetFileName).ToArray();
        Assert.Equal(3, archived.Length);
        // The names end with the patient key and the request id; their prefix is not checked.
        Assert.Contains(archived, f => f.EndsWith("_555443333-SMITH_" + r.RequestID + ".jpg"));
        Assert.Contains(archived, f => f.EndsWith("_555443333-SMITH_Patient" + r.RequestID + ".txt"));

        // A request whose photo is gone cannot be archived, so it stays queued.
        Request lost = Queued(window, "555443333");
        File.Delete(lost.PatientData[10]);
        // Deleting the photo first makes the archive step fail, so DeleteRequest returns false and
        // shows Delete Request.
        Assert.False(window.DeleteRequest(window.Queue.IndexOf(lost)));
        Boxes("Delete Request");
        Assert.Contains(window.Queue.Cast<Request>(), q => q.RequestID == lost.RequestID);
        string err = "";
        // Removes the leftover row directly so it does not stay stored after the test.
        Assert.True(PICSDatabase.DeleteRequest(lost.RequestID, ref err));
    });

    [Fact]
    public void Details_ListEachFieldOfTheQueuedRequest() => Answering(() =>
    {
        PICSWorkstationMain window = Started();
        Request r = Queued(window, "555443333");
        // RequestDetails takes an index into the queue and the queue itself.
        using (RequestDetails details = new RequestDetails(window.Queue.IndexOf(r), window.Queue))
        {
            details.Show();
            // The form holds a single ListView whose rows pair a field name with its value.
            ListView rows = details.Controls.OfType<ListView>().Single();
            // The ExpirationDate row shows CardData[9].
            Assert.Contains(rows.Items.Cast<ListViewItem>(), i => i.Text == "ExpirationDate" && i.SubItems[1].Text == r.CardData[9]);
        }
        // Cleanup: the queued request and its photo are archived and removed.
        Assert.True(window.DeleteRequest(window.Queue.IndexOf(r)));
    });

    [Fact]
    public void SubmitOne_WritesPatientAndCard_KeepsAPendingCard_AndACardWriteFailureLeavesTheRequestPending() => Answering(() =>
    {
        PICSWorkstationMain window = Started();
        // SubmitOne writes to the directory through the NCMDInterface singleton, so that singleton
        // has to be connected.
        Assert.True(NCMDInterface.GetSingleton().ConnectedStatus);
        Request ok = Queued(window, "123456789");
        Request bad = Queued(window, "987654321");
        // A StatusChangeDate that WriteCardData cannot turn into a date.
        bad.CardData[10] = "not a date";
        // Same number as ok, so when this one is submitted it meets the card that ok has just left
        // pending.
        Request again = Queued(window, "123456789");

        // SubmitRequest builds its rows from this static list, one row per request in this order;
        // SubmitOne's second argument is the row index.
        SubmitRequest.requestList = new ArrayList { ok, bad, again };
        using (SubmitRequest dialog = new SubmitRequest())
        {
            dialog.Show();
            ListView rows = dialog.Controls.OfType<ListView>().Single();
            // If the submission fails, the error text in column 3 becomes the assertion message.
            Assert.True(window.SubmitOne(ok, 0), rows.Items[0].SubItems[3].Text);
            // ProgBarValue is set per submission: 4 for one that completes, 2 for one stopped at
            // the card step.
            Assert.Equal(4, SubmitRequest.ProgBarValue);
            Assert.Equal("Submitted", rows.Items[0].SubItems[2].Text);
            Assert.Equal("", rows.Items[0].SubItems[3].Text);

            // The failed row stays Queued, with an error in column 3 and red text.
            Assert.False(window.SubmitOne(bad, 1));
            Assert.Equal(2, SubmitRequest.ProgBarValue);
            Assert.Equal("Queued", rows.Items[1].SubItems[2].Text);
            Assert.NotEqual("", rows.Items[1].SubItems[3].Text);
            Assert.Equal(Color.Red, rows.Items[1].ForeColor);

            // The card just written is pending; closing the question keeps it and drops this one.
            Assert.False(window.SubmitOne(again, 2));
            Boxes("Card Already Pending");
            // The row is marked Deleted, and the stored status is checked after the dialog is
            // disposed.
            Assert.Equal("Deleted", rows.Items[2].SubItems[2].Text);
        }
        Assert.Equal((int)EnumRequestStatus.Deleted, Stored(again.RequestID).Status);

        Request sent = Stored(ok.RequestID);
        // One SubmitOne call counts as one attempt.
        Assert.Equal((int)EnumRequestStatus.Submitted, sent.Status);
        Assert.Equal(1, sent.AttemptCount);
        // The search returns the listed attributes of each hit joined by carets. The card's name
        // is the patient key plus -1, and its print release status is P.
        Assert.Equal("123456789-PUBLIC-1^P^", NCMDInterface.sc.doADsearchViaLdapQuery("CN=Cards",
            "cn=123456789-PUBLIC-*", "cn,dvancmdCardPrintReleaseStatus", ADS_SCOPE.ADS_SCOPE_SUBTREE));

        // The patient was written; the card step failed and is marked in the card error mask.
        Request failed = Stored(bad.RequestID);
        // PatientDataError 0 and CardDataError 4 record which step failed; the request stays
        // Pending after one attempt.
        Assert.Equal((int)EnumRequestStatus.Pending, failed.Status);
        Assert.Equal(1, failed.AttemptCount);
        Assert.Equal(0, failed.PatientDataError);
        Assert.Equal(4, failed.CardDataError);
        // The patient entry exists under CN=Veterans, while the card search finds nothing and so
        // returns an empty string.
        Assert.Equal("987654321-DOE^", NCMDInterface.sc.doADsearchViaLdapQuery("CN=Veterans",
            "cn=987654321-DOE", "cn", ADS_SCOPE.ADS_SCOPE_SUBTREE));
        Assert.Equal("", NCMDInterface.sc.doADsearchViaLdapQuery("CN=Cards",
            "cn=987654321-DOE-*", "cn", ADS_SCOPE.ADS_SCOPE_SUBTREE));
        string err = "";
        // Removes the failed request's row so it does not stay queued in the database.
        Assert.True(PICSDatabase.DeleteRequest(bad.RequestID, ref err));
    });
}
