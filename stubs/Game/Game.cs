// Stand-in for the XD Lands game, which cannot be had here: a small window that shows the folder
// it was started in and the server list the launcher wrote for it, so Play can be seen to work.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PellaTix.Stubs
{
    static class Game
    {
        [STAThread]
        static void Main()
        {
            string dir = Environment.CurrentDirectory, list = Path.Combine(dir, "Data", "clusters.json");
            var form = new Form { Text = "XD Lands (stand-in game)", ClientSize = new Size(560, 200) };
            form.Controls.Add(new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                Text = "Started in " + dir + "\r\n\r\n" + (File.Exists(list) ? list + ":\r\n" + File.ReadAllText(list).Trim() : "No server list at " + list),
            });
            Application.Run(form);
        }
    }
}
