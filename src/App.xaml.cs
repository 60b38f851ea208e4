/*
 * Registers the COM message filter before the WPF application starts and revokes it on exit, so
 * the filter covers the application's whole run.
 */
using System.Windows;
using ProofreadingApp.Services;

namespace ProofreadingApp
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Office と Outlook への COM 呼び出しは UI スレッドで行われるため、そのスレッドにフィルターを登録する
            ComMessageFilter.Register();
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ComMessageFilter.Revoke();
            base.OnExit(e);
        }
    }
}
