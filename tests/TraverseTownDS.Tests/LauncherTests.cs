/*
 * xUnit tests for LauncherCore and Program.Main, run against synthetic DS images and a
 * MelonMix.exe copied from the test build output. Each test gets a fresh instance and so its own
 * temporary folder. Game builds images whose header fields can each be bent to break one rule.
 * Emulator places the executable in a named subfolder. The end-to-end test expects that copied
 * executable to leave a save beginning with "saved ".
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace TraverseTownDS {
    public class LauncherTests {
        /// <summary>
        /// The folder prefix contains a space, so every generated path has one and quoting is
        /// exercised throughout.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("ttds ").FullName;

        // Writes a DS image: the header holds the code at 12, the unit byte at 18, revision 1 at 0x1E
        // and the ARM9/ARM7 offsets and sizes; the rest is filler so the digest covers more than the header.
        string Game(string name = "my game.nds", int length = 1024, string code = "YKGE", byte unit = 0, uint arm9 = 0x200, uint arm9Size = 0x100, uint arm7Size = 0x100) {
            // The first 512 bytes stay zero apart from the fields set below. The rest is random
            // with fixed seed 1, so the digest is repeatable, and bytes[..length] can cut the
            // image short.
            var bytes = new byte[1024]; new Random(1).NextBytes(bytes.AsSpan(512));
            System.Text.Encoding.ASCII.GetBytes(code).CopyTo(bytes, 12); bytes[18] = unit; bytes[0x1e] = 1;
            BitConverter.GetBytes(arm9).CopyTo(bytes, 0x20); BitConverter.GetBytes(arm9Size).CopyTo(bytes, 0x2C);
            // ARM7 always sits at 0x300; with the defaults ARM9 spans 0x200–0x300 and ARM7 spans
            // 0x300–0x400, exactly filling the 1024-byte image.
            BitConverter.GetBytes(0x300u).CopyTo(bytes, 0x30); BitConverter.GetBytes(arm7Size).CopyTo(bytes, 0x3C);
            string path = Path.Combine(dir, name); File.WriteAllBytes(path, bytes[..length]); return path;
        }
        string Emulator(string folder) {
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, folder)).FullName, "MelonMix.exe");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "MelonMix.exe"), path); return path;
        }

        [Fact]
        public void InspectIdentifiesTheGame() {
            string path = Game(); var game = LauncherCore.Inspect(path);
            Assert.Equal(("YKGE", "358/2 Days", (byte)1, path), (game.Code, game.Name, game.Revision, game.Path));
            // The digest is the lowercase hex SHA-256 of the whole file.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))), game.Digest);
        }

        [Fact]
        public void MainLaunchesTheEmulatorWithTheProfileAndBacksUpTheSave() {
            string path = Game(), emulator = Emulator("emu"), root = Path.Combine(dir, "profiles");
            var game = LauncherCore.Inspect(path); string profile = LauncherCore.Profile(game, root), save = Path.Combine(profile, "game.sav");
            // The first run finds no save, so no backup is made; the second run must back up
            // exactly the bytes the first run wrote, which Single checks.
            Assert.Equal(0, Program.Main(new[] { path, emulator, root }));
            byte[] first = File.ReadAllBytes(save);
            Assert.StartsWith("saved ", File.ReadAllText(save));
            Assert.Equal(0, Program.Main(new[] { path, emulator, root }));
            Assert.Equal(first, File.ReadAllBytes(Directory.GetFiles(profile, "game.backup.*.sav").Single()));
            var start = LauncherCore.Plan(game, emulator, profile);
            Assert.Equal("-f \"" + path + "\"", start.Arguments);
            Assert.Equal(Path.GetDirectoryName(emulator), start.WorkingDirectory);
            Assert.Equal(save, start.EnvironmentVariables["MELON_MIX_SAVE"]);
            Assert.Equal(Path.Combine(profile, "melonDS.toml"), start.EnvironmentVariables["MELON_MIX_SETTINGS"]);
        }

        [Fact]
        public void PrepareSeedsSettingsOnceFromTheEmulatorFolderOrEmpty() {
            // Settings are copied from the emulator folder only when the profile has none, so a
            // later edit survives; without a seed file an empty one is made.
            var game = LauncherCore.Inspect(Game()); string seeded = Emulator("seeded");
            File.WriteAllText(Path.Combine(dir, "seeded", "melonDS.toml"), "official = 1");
            string settings = Path.Combine(LauncherCore.Prepare(game, Path.Combine(dir, "a"), seeded), "melonDS.toml");
            Assert.Equal("official = 1", File.ReadAllText(settings));
            File.WriteAllText(settings, "edited = 1"); LauncherCore.Prepare(game, Path.Combine(dir, "a"), seeded);
            Assert.Equal("edited = 1", File.ReadAllText(settings));
            Assert.Empty(File.ReadAllBytes(Path.Combine(LauncherCore.Prepare(game, Path.Combine(dir, "b"), Emulator("plain")), "melonDS.toml")));
        }

        [Fact]
        public void MainWithoutArgumentsShowsUsage() => Assert.Equal(2, Program.Main(new string[0]));

        /// <summary>
        /// Each row breaks a rule: a .txt name, 511 bytes, an unknown code, unit byte 3, an ARM9
        /// end that wraps 32 bits (0xFFFFFF00 + 0x200 = 0x100), an empty ARM7, and ARM9 inside the
        /// header with unit 2.
        /// </summary>
        [Theory]
        [InlineData("game.txt", 1024, "YKGE", 0, 0x200u, 0x100u, 0x100u)]
        [InlineData("game.nds", 511, "YKGE", 0, 0x200u, 0x100u, 0x100u)]
        [InlineData("game.nds", 1024, "ABCD", 0, 0x200u, 0x100u, 0x100u)]
        [InlineData("game.nds", 1024, "BK9E", 3, 0x200u, 0x100u, 0x100u)]
        [InlineData("game.nds", 1024, "YKGE", 0, 0xFFFFFF00u, 0x200u, 0x100u)]
        [InlineData("game.nds", 1024, "YKGE", 0, 0x200u, 0x100u, 0u)]
        [InlineData("game.nds", 1024, "YKGE", 2, 0x100u, 0x100u, 0x100u)]
        public void InspectRefusesBadImages(string name, int length, string code, byte unit, uint arm9, uint arm9Size, uint arm7Size) =>
            Assert.Throws<InvalidDataException>(() => LauncherCore.Inspect(Game(name, length, code, unit, arm9, arm9Size, arm7Size)));

        /// <summary>
        /// Rejected: a null game, 63 characters, uppercase hex, and a "../" prefix that could leave
        /// the root.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcde")]
        [InlineData("0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef")]
        [InlineData("../456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
        public void ProfileRefusesBadDigests(string digest) =>
            Assert.Throws<ArgumentException>(() => LauncherCore.Profile(digest == null ? null : new GameFile { Digest = digest }, dir));

        [Fact]
        public void ValidateEmulatorRefusesMissingOrMisnamedFiles() {
            // A missing file and an existing file under another name both raise
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => LauncherCore.ValidateEmulator(Path.Combine(dir, "MelonMix.exe")));
            string other = Path.Combine(dir, "Other.exe"); File.Copy(Emulator("emu"), other);
            Assert.Throws<FileNotFoundException>(() => LauncherCore.ValidateEmulator(other));
        }

        [Fact]
        public void BackupSkipsAMissingSaveAndNeverReusesAName() {
            // With no game.sav, Backup returns null; two backups in a row must still get distinct
            // names.
            Assert.Null(LauncherCore.Backup(dir));
            File.WriteAllText(Path.Combine(dir, "game.sav"), "save");
            string first = LauncherCore.Backup(dir), second = LauncherCore.Backup(dir);
            Assert.NotEqual(first, second); Assert.True(File.Exists(first) && File.Exists(second));
        }

        /// <summary>
        /// Windows argument rules: spaces force quotes, quotes get a backslash, and backslashes
        /// before a quote, including the closing one, are doubled, so a\\"b becomes "a\\\\\"b".
        /// </summary>
        [Theory]
        [InlineData(@"my game.nds", @"""my game.nds""")]
        [InlineData(@"C:\games\", @"""C:\games\\""")]
        [InlineData(@"say ""hi""", @"""say \""hi\""""")]
        [InlineData(@"a\\""b", @"""a\\\\\""b""")]
        public void QuoteFollowsWindowsRules(string argument, string quoted) => Assert.Equal(quoted, LauncherCore.Quote(argument));
    }
}
