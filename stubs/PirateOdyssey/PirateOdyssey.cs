/*
 * Stand-in for the game Pirate Odyssey: it only shows that it started, and from which folder.
 */
using System;
using System.Windows.Forms;

static class PirateOdyssey
{
    [STAThread]
    static void Main()
    {
        MessageBox.Show("Pirate Odyssey (stand-in) started in " + Environment.CurrentDirectory, "Pirate Odyssey");
    }
}
