// Stand-in for the launcher's real setup program, which is outside this project and cannot be
// had here. It installs nothing: it shows the arguments it was started with, writes them beside
// itself (<exe>.args) so a test can read them, and exits after a few seconds.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PellaTix.Stubs
{
    static class Setup
    {
        [STAThread]
        static void Main(string[] args)
        {
            string line = string.Join(" ", args);
            File.WriteAllText(Assembly.GetExecutingAssembly().Location + ".args", line);
            Console.WriteLine(line);
            var form = new Form { Text = "XD Lands Launcher Setup (stand-in)", ClientSize = new Size(520, 120) };
            form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Started with:\n" + line });
            var close = new Timer { Interval = 3000 };
            close.Tick += delegate { form.Close(); };
            close.Start();
            Application.Run(form);
        }
    }
}
