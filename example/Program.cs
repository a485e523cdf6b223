/*
 * Prints the main-menu map slots of a map file for campaign or multiplayer, as chosen by the
 * optional second argument: it opens the file as a Map, wraps it in a MainMenu, sets mapFilter,
 * calls Load, then reads the loaded mapSlots.
 */
using System;

namespace Menu_Menu_Menu
{
    // Prints the main menu's map slots of a map file: Example.exe <map file> [0 campaign | 1 multiplayer]
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: Example.exe <map file> [0 campaign | 1 multiplayer]"); return; }
            MainMenu mainMenu = new MainMenu(new Map(args[0]));
            mainMenu.mapFilter = args.Length > 1 ? int.Parse(args[1]) : 0;
            mainMenu.Load();
            // Any filter other than 0 is labelled multiplayer here, while the scenario below is
            // shown only for exactly 1.
            string kind = mainMenu.mapFilter == 0 ? "campaign" : "multiplayer";
            if (!mainMenu.Loaded || mainMenu.Slots == 0) { Console.WriteLine("The map holds no " + kind + " slots."); return; }

            for (int i = 0; i < mainMenu.mapSlots.Length; i++)
            {
                MapSlot ms = mainMenu.mapSlots[i];
                string scenario = mainMenu.mapFilter == 1 ? ", scenario " + ms.Scenario : "";
                string image = ms.Img == null ? "no image" : "image " + ms.Img.Width + "x" + ms.Img.Height;
                Console.WriteLine(kind + " slot " + i + ": Start " + ms.Start + ", " + ms.mapName + ", " + ms.mapDescription + scenario + ", " + image);
            }
        }
    }
}
