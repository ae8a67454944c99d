// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), which NuGet does not serve:
// only the two interfaces of an RTD server that RtdServer uses.
using System;

namespace Microsoft.Office.Interop.Excel
{
    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);
        object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues);
        Array RefreshData(ref int TopicCount);
        void DisconnectData(int TopicID);
        int Heartbeat();
        void ServerTerminate();
    }

    public interface IRTDUpdateEvent
    {
        void UpdateNotify();
    }
}
