using System;
using System.Windows.Forms;

namespace TaleWeaveLegacy {
    static class Program {
        [STAThread]
        static void Main() { Application.Run(new MainForm()); }
    }
}
