// Stand-in for the Windows shell's explorer.exe: the window program that the launcher script
// explorer.exe runs with Mono when the program calls Process.Start("explorer.exe", args) with this
// project's output folder on PATH. It takes the two forms the program sends — a folder path, or
// /select,"<file>" — and opens a window listing the folder's entries, with the file selected.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ExplorerStandIn
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Mono splits the argument string at spaces outside quotes; join it back.
            string argument = string.Join(" ", args).Trim();
            string selected = null;
            if (argument.StartsWith("/select,", StringComparison.OrdinalIgnoreCase))
            {
                selected = argument.Substring("/select,".Length).Trim().Trim('"');
                argument = Path.GetDirectoryName(selected) ?? selected;
            }
            string folder = argument.Trim('"');

            var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            if (Directory.Exists(folder))
            {
                list.Items.AddRange(Directory.GetDirectories(folder).OrderBy(d => d).Select(d => Path.GetFileName(d) + "/")
                    .Concat(Directory.GetFiles(folder).OrderBy(f => f).Select(Path.GetFileName)).ToArray<object>());
                if (selected != null)
                    list.SelectedItem = Path.GetFileName(selected);
            }
            else
            {
                list.Items.Add("(folder not found)");
            }

            var form = new Form { Text = folder + " - Explorer", Width = 500, Height = 400 };
            form.Controls.Add(list);
            form.Controls.Add(new TextBox { Dock = DockStyle.Top, ReadOnly = true, Text = folder });
            Application.Run(form);
        }
    }
}
