
/*
 * Declares two callback interfaces: one shows tips and message boxes and toggles enabling, the
 * other shows timed tips, reports network progress events and requests newest versions.
 */
using Network;




namespace Upgrade
{
    public interface IUpgrade
    {
        void ShowTip();

        void SetEnable(bool bEnable);

        //弹出提示框
        bool ShowMessageBox(string strMsg, bool bCheck=false);

        void OnReserveStart();
    }

    public interface IXwjUpgrade
    {
        void ShowTip(string strTitle, string strMsg, int nTimer = 3000, bool bErr = false);
        void OnUpdateXwjProgress(NetEvent e);
        void NextZwj();

        void AskGetNewestVersion(UpdateXwjStatus row);
    }
}
