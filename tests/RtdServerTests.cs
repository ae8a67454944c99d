using System;
using System.ServiceModel;
using System.Windows.Forms;
using ExcelRTD;
using Microsoft.Office.Interop.Excel;
using RTD;
using Xunit;

public class RtdServerTests : IRTDUpdateEvent, IDisposable
{
    /// <summary>
    /// A refresh interval of 1 second, so Notified's 4-second wait spans four intervals.
    /// </summary>
    private readonly RtdAddin.RtdAddin m_addin = new RtdAddin.RtdAddin(1);
    private readonly ServiceHost m_host;
    private readonly RtdServer m_server = new RtdServer();
    private bool m_notified;
    private int m_topicCount;

    public RtdServerTests()
    {
        m_host = new ServiceHost(m_addin);
        m_host.AddServiceEndpoint(typeof(IRTDMethods), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), "net.pipe://localhost/GTOClient");
        m_host.Open();
        // The host must be open first: without the add-in, ServerStart returns 0, as the first
        // test shows.
        m_server.ServerStart(this);
    }

    void IRTDUpdateEvent.UpdateNotify() { m_notified = true; }

    public void Dispose() { m_host.Close(); }

    private object Connect(int topicId, ref bool getNewValues, params object[] arguments)
    {
        Array strings = arguments;
        return m_server.ConnectData(topicId, ref strings, ref getNewValues);
    }

    /// <summary>
    /// Binds topic 1 to the legacy pair 42 and 912828XG0, which the tests expect to become the key
    /// "00000042 912828XG0". It then runs the action and sets that key to 102.0. RefreshData should
    /// then list topic 1 only if the action left it bound.
    /// </summary>
    private Array ChangeValueAfter(Action action)
    {
        bool getNewValues = true;
        Connect(1, ref getNewValues, "42", "912828XG0");
        action();
        m_addin.SetValue("00000042 912828XG0", 102.0);
        return m_server.RefreshData(ref m_topicCount);
    }

    private bool Notified()
    {
        // The flag is cleared first so that a notice from before this call doesn't count. The loop
        // pumps this thread's messages for up to 4 seconds and stops at the first notice.
        m_notified = false;
        for (DateTime end = DateTime.Now.AddSeconds(4); !m_notified && DateTime.Now < end; )
            Application.DoEvents();
        return m_notified;
    }

    [Fact]
    public void StartedSessionBeatsAndTicksOnlyWithTheAddin()
    {
        Assert.Equal(1, m_server.Heartbeat());
        m_server.ServerTerminate();
        m_host.Close();
        Assert.Equal(0, new RtdServer().ServerStart(this));
        Assert.False(Notified());
    }

    [Fact]
    public void LegacyCellPadsTrimsAndAsksForNewValues()
    {
        m_addin.SetValue("00000042 912828XG0", 101.5);
        bool getNewValues = false;
        Assert.Equal(101.5, Connect(1, ref getNewValues, " 42 ", " 912828XG0 "));
        Assert.True(getNewValues);
    }

    [Fact]
    public void AdvancedCellTakesOneOrThreeArguments()
    {
        m_addin.SetValue("PRICE IBM LAST", 12.25);
        bool getNewValues = true;
        Assert.Equal("#N/A", Connect(1, ref getNewValues, "PRICE"));
        Assert.False(getNewValues);
        Assert.Equal(12.25, Connect(2, ref getNewValues, "PRICE", "IBM", "LAST"));
        Assert.True(getNewValues);
    }

    [Fact]
    public void RefreshDataReturnsOnlyChangedValues()
    {
        // RefreshData gives a 2 by n array, with topic ids in row 0 and values in row 1, so
        // GetLength(1) counts the topics; none have changed yet.
        Assert.Equal(0, m_server.RefreshData(ref m_topicCount).GetLength(1));
        Array updates = ChangeValueAfter(() => { });
        Assert.Equal(1, m_topicCount);
        Assert.Equal(new object[] { 1, 102.0 }, new[] { updates.GetValue(0, 0), updates.GetValue(1, 0) });
        Assert.Equal(0, m_server.RefreshData(ref m_topicCount).GetLength(1));
    }

    [Fact]
    public void TimerTickNotifiesExcelTillTheAddinIsLost()
    {
        Assert.True(Notified());
        m_host.Close();
        Assert.True(Notified());
        Assert.Equal(0, m_server.Heartbeat());
    }

    [Fact]
    public void ClearedCellGetsNoMoreUpdates()
    {
        Assert.Equal(0, ChangeValueAfter(() => m_server.DisconnectData(1)).GetLength(1));
    }

    [Fact]
    public void EndedSessionGetsNoMoreUpdates()
    {
        Assert.Equal(0, ChangeValueAfter(m_server.ServerTerminate).GetLength(1));
    }

    [Fact]
    public void LostAddinEndsTheServerQuietlyAndOtherErrorsShow()
    {
        bool getNewValues = true;
        // A null argument gives the cell the error's message as its value instead of throwing.
        Assert.StartsWith("Object reference not set", (string)Connect(1, ref getNewValues, "42", null));
        m_host.Close();
        Assert.Equal(0, m_server.RefreshData(ref m_topicCount).GetLength(1));
        // With the add-in gone, ConnectData gives null, and the later calls must not throw;
        // Heartbeat then reports 0.
        Assert.Null(Connect(1, ref getNewValues, "42", "912828XG0"));
        m_server.DisconnectData(1);
        m_server.ServerTerminate();
        Assert.Equal(0, m_server.Heartbeat());
    }
}
