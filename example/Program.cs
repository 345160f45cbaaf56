/*
 * Runs both dreads scripts from the console, one line of standard input per frame. A recognised
 * line first applies a key release, a control press or release, or a hat toggle, and then every
 * script ticks once and the frame's controls end. After each frame the loop prints the new
 * notifications, the subtitle if it changed, and each ped's attachment, components and prop.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using Control = GTA.Control;

// Plays the game's script host on the stand-in: one line of standard input is one frame.
public static class Program
{
    /// <summary>
    /// Each name must be a Keys member, because a matching line goes through Enum.Parse.
    /// </summary>
    private static readonly string[] keyNames = { "F5", "F6", "Up", "Down", "Left", "Right", "Back", "T", "Y" };
    private static readonly int[] components = { 0, 1, 2, 3, 5, 8 };

    public static void Main(string[] args)
    {
        // Reset empties the world before creating the player, so the player ped always gets handle
        // 1.
        World.Reset(args.Length > 0 ? args[0] : "player_one");
        Script[] scripts = { new MovingDreadsScript(), new MovingDreadsScriptF() };
        int notificationsShown = 0;
        string subtitle = "";

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (keyNames.Contains(line))
            {
                ScriptHost.ReleaseKey((Keys)Enum.Parse(typeof(Keys), line), scripts);
            }
            else if (line == "+Jump" || line == "+Aim")
            {
                // Substring(1) drops the sign, so "+Jump" parses as Control.Jump; the press lasts
                // only until RunFrame ends this frame.
                Game.PressControl((Control)Enum.Parse(typeof(Control), line.Substring(1)));
            }
            else if (line == "-Aim")
            {
                Game.ReleaseControl(Control.Aim);
            }
            else if (line == "hat")
            {
                Ped player = Game.Player.Character;
                player.PropIndex = player.PropIndex == -1 ? 0 : -1;
            }
            else if (line != "")
            {
                Console.WriteLine("not understood: " + line);
                // An unknown line runs no frame, while an empty line runs a frame with no input.
                continue;
            }

            ScriptHost.RunFrame(scripts);

            // Skipping the count already printed shows only this frame's notifications; nothing in
            // this loop clears the list.
            foreach (string notification in UI.Notifications.Skip(notificationsShown))
            {
                Console.WriteLine("notification: " + notification);
            }

            notificationsShown = UI.Notifications.Count;
            if (UI.Subtitle != subtitle)
            {
                subtitle = UI.Subtitle;
                Console.WriteLine("subtitle: " + subtitle);
            }

            foreach (Ped ped in World.Peds)
            {
                string parts = string.Join(" ", components.Select(c => c + ":" + Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, ped, c) + "/" + Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, ped, c)));
                Console.WriteLine("ped " + ped.Handle + " " + ped.Model + " attached to " + ped.AttachedTo + " bone " + ped.AttachedBone + " components " + parts + " prop " + ped.PropIndex);
            }
        }
    }
}
