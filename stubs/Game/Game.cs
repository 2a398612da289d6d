// Stand-in for the game's main.exe (the game itself can't be had here): a window that stays open until it is closed.
using System.Windows.Forms;

static class Game
{
    [System.STAThread]
    static void Main() { Application.Run(new Form { Text = "MU Solrovik (stand-in game)" }); }
}
