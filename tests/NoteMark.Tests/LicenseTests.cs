/*
 * Checks trial start, trial expiry, damaged stores and key activation by rewriting the licence
 * file and re-reading it through the shared LicenseManager. Restart creates or deletes the file
 * and then calls Initialize, as a new start would. Tests that expire the trial call Restart(null)
 * in finally, so a fresh trial follows them.
 */
using System;
using System.IO;
using System.Text;
using NoteMark.License;
using Xunit;

public class LicenseTests
{
    private static string Store => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoteMark", "license.dat");

    /// <summary>Writes the store (null: no store) and lets the manager re-read it, as at a new start.
    /// Tests that expire the trial restore a fresh one, since later tests run gated commands.</summary>
    private static LicenseManager Restart(string store)
    {
        TestEnv.Init();
        // File.Delete does not throw when the file is missing, so a first start can be set up
        // again and again.
        if (store == null) File.Delete(Store);
        else { Directory.CreateDirectory(Path.GetDirectoryName(Store)); File.WriteAllText(Store, store); }
        LicenseManager.Instance.Initialize();
        return LicenseManager.Instance;
    }

    /// <summary>
    /// Standard base64url without padding: the bytes FB FF encode to "+/8=", and this returns
    /// "-_8".
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void FirstStartBeginsFourteenDayTrial()
    {
        var m = Restart(null);
        Assert.Equal(LicenseState.Trial, m.State);
        Assert.True(LicenseGate.EnsureAllowed(false));
        Assert.Contains("14", m.StatusText);
        // A first start records its time in the store under "first=".
        Assert.StartsWith("first=", File.ReadAllText(Store));
    }

    [Fact]
    public void TrialExpiresAfterFourteenDays()
    {
        try
        {
            // 15 days ago is past the 14-day trial.
            var m = Restart("first=" + DateTime.UtcNow.AddDays(-15).ToString("o") + "\r\n");
            Assert.Equal(LicenseState.Expired, m.State);
            Assert.False(LicenseGate.EnsureAllowed(false));
            // 13.5 days ago is still inside it, so the limit lies between these two values.
            Assert.Equal(LicenseState.Trial, Restart("first=" + DateTime.UtcNow.AddDays(-13.5).ToString("o") + "\r\n").State);
        }
        finally { Restart(null); }
    }

    [Theory]
    [InlineData(3.0)]   // first start in the future (edited store or clock turned back)
    [InlineData(null)]  // unreadable store
    public void TamperedStoreDoesNotExtendTrial(double? daysAhead)
    {
        try
        {
            // A first-start time 3 days in the future and an unparsable value both count as
            // expired, not as a fresh trial.
            var m = Restart(daysAhead == null ? "first=garbage" : "first=" + DateTime.UtcNow.AddDays(daysAhead.Value).ToString("o"));
            Assert.Equal(LicenseState.Expired, m.State);
        }
        finally { Restart(null); }
    }

    [Fact]
    public void MalformedKeyIsRefusedAsBadFormat()
    {
        var m = Restart(null);
        // A key whose shape does not match is refused before any signature check.
        Assert.False(m.TryActivate("NMK-1234-5678", out var err));
        Assert.Equal(ActivateError.BadFormat, err);
    }

    [Fact]
    public void WellFormedUnsignedKeyIsRefusedAsBadSignature()
    {
        var m = Restart(null);
        var sig = new byte[256];
        // A fixed seed makes the 256 random signature bytes the same on every run.
        new Random(7).NextBytes(sig);
        // The key is built as "NMK-", the base64url of the machine code plus "|0", a dot, and the
        // base64url of the signature.
        string key = "NMK-" + B64Url(Encoding.UTF8.GetBytes(m.MachineCode + "|0")) + "." + B64Url(sig);
        // Pasted keys may carry line breaks and spaces.
        key = key.Substring(0, 40) + "\r\n " + key.Substring(40);
        Assert.False(m.TryActivate(key, out var err));
        Assert.Equal(ActivateError.BadSignature, err);
        Assert.Equal(LicenseState.Trial, m.State);
        // A refused key leaves the trial state and writes no "key=" line to the store.
        Assert.DoesNotContain("key=", File.ReadAllText(Store));
    }
}
