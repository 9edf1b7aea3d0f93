/*
 * Main hands back exit code 2 when fewer than two arguments are given, 1 when any step throws, and
 * otherwise whatever the emulator process returns. The LauncherCore steps run strictly in order.
 * Inspect's result feeds Prepare and Plan, and the profile folder that Prepare returns feeds both
 * Backup and Plan.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TraverseTownDS {
    /// <summary>
    /// Inspects the game, prepares its profile, backs up its save and runs MelonMix.exe until it exits.
    /// </summary>
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length < 2) {
                Console.Error.WriteLine("Usage: TraverseTownDS <game.nds> <MelonMix.exe> [profiles folder]");
                Console.Error.WriteLine("Get MelonMix.exe from " + LauncherCore.ReleaseURL);
                return 2;
            }
            // The optional third argument replaces the default profiles root, a TraverseTownDS
            // folder under the user's local application data.
            string root = args.Length > 2 ? args[2] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TraverseTownDS");
            try {
                var game = LauncherCore.Inspect(args[0]);
                // Backup runs before the emulator starts, so the copy holds the save from the
                // previous session; it yields null when there is no save to copy.
                string profile = LauncherCore.Prepare(game, root, args[1]), backup = LauncherCore.Backup(profile);
                Console.WriteLine(game.Name + " (" + game.Code + ", revision " + game.Revision + ")");
                Console.WriteLine("Digest: " + game.Digest);
                Console.WriteLine("Profile: " + profile);
                if (backup != null) Console.WriteLine("Backup: " + backup);
                // WaitForExit blocks until the emulator closes, so its exit code becomes this
                // program's exit code.
                using (var emulator = Process.Start(LauncherCore.Plan(game, args[1], profile))) {
                    emulator.WaitForExit(); return emulator.ExitCode;
                }
            } catch (Exception e) {
                // Any failure, from a bad image to a failed start, is reduced to its message and
                // code 1, keeping it distinct from the usage code 2.
                Console.Error.WriteLine(e.Message); return 1;
            }
        }
    }
}
