/*
 * Records at startup whether the process was launched with the post-update argument, and turns any
 * exception that escapes the UI dispatcher into an error message box instead of a crash.
 */
using System.Windows;

namespace GalleRex
{
    public partial class App : Application
    {
        public static bool JustUpdated;          // 갱신 뒤 다시 켰는지

        protected override void OnStartup(StartupEventArgs e)
        {
            JustUpdated = System.Array.IndexOf(e.Args, UpdateService.UpdatedArg) >= 0;
            DispatcherUnhandledException += OnUnhandled;
            base.OnStartup(e);
        }

        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("예상하지 못한 오류가 났습니다.\n\n" + e.Exception.Message +
                            "\n\n화면을 찍어서 알려 주세요.", AppInfo.Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // closes.
            e.Handled = true;
        }
    }
}
