using System;
using System.Runtime.InteropServices;

namespace PRIVANO.Space
{
    public partial class TordaLix
    {
        /// <summary>
        /// Hides the console window that appears when the program runs as a console process.
        /// </summary>
        sealed class UtlConsoleWindows
        {
            /// <summary>
            /// Швидке приховування консольного вікна (розробка, налагодження): 
            /// Debug: // встановіть у властивостях проекту прапорець   ☑ Запускати у віконному режимі
            /// 
            /// Quick Hide ConsoleWindows (Development, Debug):
            /// Debug: // set the check box in the project properties  ☑ Run in windowed mode
            /// </summary>
            [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
            [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
            public static void OffConsoleWindow()
            {
     
                try
                {
                    // 0 is the hide command for ShowWindow; errors are swallowed so a failure to
                    // hide the console does not stop startup.
                    ShowWindow(GetConsoleWindow(), 0); // 0 - OFF вікно консолі / OFF console window
                }
                catch (Exception) { }
            }
        }
    }
}
