/*
 * Tests the helpers a lookup and a submission rely on. Request.ParsePIMS turns a caret-delimited
 * reply into numbered PatientData and CardData slots. The Utility validators return an empty
 * string when a value passes and a message when it fails. NCMDInterface.DecryptString reverses an
 * encryption done here with the same key derivation and cipher settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PICSWorkstation;
using Xunit;

public class HelperTypesTests
{
    /// <summary>
    /// Builds a reply of one line per tag, each tag followed by caret-separated fields; index 6 is
    /// the &lt;PATAZ&gt; line, which the missing-line test removes.
    /// </summary>
    static List<string> FullReply()
    {
        return new List<string>
        {
            "<RESULT>^P^TX1001",
            "<MSG>^Veteran found",
            "<NAME>^JOHN Q PUBLIC^123456789^07041950",
            "<NAME1>^PUBLIC^JOHN^QUINCY^JR^MR",
            "<TYPE>^true^1^0",
            "<PATAS>^1 MAIN ST^APT 2^BLDG 3",
            "<PATAZ>^SPRINGFIELD^IL^62701",
            "<MPI>^1012345678^4321",
            "<SITE>^SPRINGFIELD VAMC^556^12",
        };
    }

    [Fact]
    public void ParsePIMS_PutsEachFieldInItsSlot()
    {
        Request r = new Request();
        Assert.True(r.ParsePIMS(FullReply()));
        // The second field of <RESULT> goes to CardData[12].
        Assert.Equal("P", r.CardData[12]);
        // PatientData[1] joins the nine-digit number from <NAME> and the last name from <NAME1>
        // with a hyphen.
        Assert.Equal("123456789-PUBLIC", r.PatientData[1]);
        // The <NAME1> fields are reordered. The last field goes to slot 2, then come first, middle
        // and last name, the number from <NAME>, the suffix, the birth date, and the first <MPI>
        // field in slot 9.
        Assert.Equal(new[] { "MR", "JOHN", "QUINCY", "PUBLIC", "123456789", "JR", "07041950", "1012345678" },
            new[] { r.PatientData[2], r.PatientData[3], r.PatientData[4], r.PatientData[5], r.PatientData[6], r.PatientData[7], r.PatientData[8], r.PatientData[9] });
        // City, state, the three address lines, ZIP, the first <TYPE> field and the full name from
        // <NAME> fill slots 11 to 19; slots 13 and 10 are not checked here.
        Assert.Equal(new[] { "SPRINGFIELD", "IL", "1 MAIN ST", "APT 2", "BLDG 3", "62701", "true", "JOHN Q PUBLIC" },
            new[] { r.PatientData[11], r.PatientData[12], r.PatientData[14], r.PatientData[15], r.PatientData[16], r.PatientData[17], r.PatientData[18], r.PatientData[19] });
        // The site name and number, the second <MPI> field, the third <SITE> field and the second
        // and third <TYPE> fields land in CardData.
        Assert.Equal(new[] { "SPRINGFIELD VAMC", "556", "4321", "12", "1", "0" },
            new[] { r.CardData[1], r.CardData[2], r.CardData[22], r.CardData[25], r.CardData[27], r.CardData[28] });
        // Parsing also stores the site number in the static ConfigSettings.LocationNumber, so it
        // changes state that later code reads.
        Assert.Equal("556", ConfigSettings.LocationNumber);
    }

    [Fact]
    public void ParsePIMS_NotFoundAndMissingLine()
    {
        Request r = new Request();
        // An E result returns false, keeps the <MSG> text in PimsMsg and leaves the patient slots
        // empty.
        Assert.False(r.ParsePIMS(new List<string> { "<RESULT>^E^TX1002", "<MSG>^Unable to find veteran in the database" }));
        Assert.Equal("Unable to find veteran in the database", r.PimsMsg);
        Assert.Equal("", r.PatientData[6]);

        List<string> reply = FullReply();
        reply.RemoveAt(6);
        // A missing expected tag throws a plain Exception whose message names the tag.
        Exception e = Assert.Throws<Exception>(() => new Request().ParsePIMS(reply));
        Assert.Contains("<PATAZ>", e.Message);
    }

    [Fact]
    public void Validators_JudgeWhatRequestDetailsFeedsThem()
    {
        // IsEmptyOrNull counts "-1" as a filled value.
        Assert.Equal("", Utility.IsEmptyOrNull("-1"));
        Assert.NotEqual("", Utility.IsEmptyOrNull(""));

        // A 9-character value passes the 9-to-10 range while 8 and 11 characters fail; with a
        // minimum of 0 an empty string passes.
        Assert.Equal("", Utility.CharacterRangeOK("123456789", 9, 10));
        Assert.NotEqual("", Utility.CharacterRangeOK("12345678", 9, 10));
        Assert.NotEqual("", Utility.CharacterRangeOK("12345678901", 9, 10));
        Assert.Equal("", Utility.CharacterRangeOK("", 0, 10));

        // IsThisDate accepts the culture's short date, the full date-time text, and the digit
        // forms MMDDYYYY, YYYYMMDD and YYYYMMDDhhmmss. The second argument makes an empty value an
        // error, and 13452026 is not a valid date under any of these forms.
        Assert.Equal("", Utility.IsThisDate(DateTime.Now.ToShortDateString(), true));
        Assert.Equal("", Utility.IsThisDate(DateTime.Now.ToString(), true));
        Assert.Equal("", Utility.IsThisDate("07041950", true));
        Assert.Equal("", Utility.IsThisDate("20261218", true));
        Assert.Equal("", Utility.IsThisDate("20261218153000", true));
        Assert.Equal("", Utility.IsThisDate("", false));
        Assert.NotEqual("", Utility.IsThisDate("", true));
        Assert.NotEqual("", Utility.IsThisDate("13452026", true));

        // A value equal to the maximum passes and one above it fails. Text with a letter in it
        // fails as well.
        Assert.Equal("", Utility.MaxNumberOK("999999999999", 999999999999));
        Assert.NotEqual("", Utility.MaxNumberOK("1000000000000", 999999999999));
        Assert.NotEqual("", Utility.MaxNumberOK("10123V456", 999999999999));

        // Only "true" and "1" are shown passing; "yes" fails.
        Assert.Equal("", Utility.CheckBoolean("true"));
        Assert.Equal("", Utility.CheckBoolean("1"));
        Assert.NotEqual("", Utility.CheckBoolean("yes"));
    }

    [Fact]
    public void DecryptString_ReadsAPasswordEncryptedWithTheSameScheme()
    {
        // The key is 32 bytes from PasswordDeriveBytes over SHA1 with two iterations. The text is
        // encrypted with Rijndael in CBC mode under a 16-byte ASCII IV. DecryptString gives the
        // plain text back only if it uses the same passphrase, salt, iterations and IV.
        byte[] key = new PasswordDeriveBytes("PASSPHRASE_PLACEHOLDER", Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"), "SHA1", 2).GetBytes(32);
        string cipher;
        using (RijndaelManaged aes = new RijndaelManaged { Mode = CipherMode.CBC })
        using (ICryptoTransform enc = aes.CreateEncryptor(key, Encoding.ASCII.GetBytes("IV_PLACEHOLDER16")))
        {
            // The non-ASCII letter checks that the decrypted bytes are read back as UTF-8.
            byte[] plain = Encoding.UTF8.GetBytes("s3cret pässword");
            cipher = Convert.ToBase64String(enc.TransformFinalBlock(plain, 0, plain.Length));
        }
        Assert.Equal("s3cret pässword", new NCMDInterface().DecryptString(cipher));
    }
}
