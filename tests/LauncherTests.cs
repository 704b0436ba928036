/*
 * Exercises the launcher window through reflection, reading its private fields, GamePath property
 * and static helpers by name, and driving it with direct OnClick and OnKeyDown calls. Each test
 * lays settings, controls or script files under the output folder, builds a form, acts on it, then
 * checks the files written back, the status label or the message-box texts. The static constructor
 * puts the stubs folder first on PATH, so any command looked up there resolves to a stub. The
 * constructor and Dispose clear the shared files so tests do not see each other's output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AzurikLauncher.Tests {
    /// <summary>
    /// Each test builds the window as Program does; its root is this output folder, where a test
    /// lays its own files and the constructor and Dispose remove them.
    /// </summary>
    public sealed class LauncherTests : IDisposable {
        /// <summary>
        /// One flag set serves private fields, the GamePath property and the static helper methods
        /// alike.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Passing true makes a missing type fail when the class loads instead of yielding null.
        /// </summary>
        static readonly Type LauncherType = Type.GetType("AzurikLauncher.Launcher, Launcher", true);
        static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Four levels up from the output folder, then into stubs.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Root, "..", "..", "..", "..", "stubs"));
        static readonly string Copy = Path.Combine(Root, "copy.iso"), SourceFile = Path.Combine(Root, "game-source.txt"), Log = Path.Combine(Root, "setup.log");
        /// <summary>
        /// Settings sits under out, so removing out in Dispose also removes it.
        /// </summary>
        static readonly string Settings = Path.Combine(Root, "out", "build", "release", "settings.toml"), Controls = Path.Combine(Root, "controles.ini");
        /// <summary>
        /// Runs once per test class; prepending means stubs shadow same-named commands later on
        /// PATH.
        /// </summary>
        static LauncherTests() { Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")); }
        /// <summary>
        /// Dispose runs first to clear leftovers from an aborted run; copy.iso then exists so tests
        /// pointing gameSource at Copy name a real file.
        /// </summary>
        public LauncherTests() { Dispose(); File.WriteAllText(Copy, "iso"); }
        public void Dispose() {
            // File.Delete does not throw for an absent file, so this list runs before anything
            // exists.
            foreach (var path in new[] { Copy, SourceFile, Controls, Log, Path.Combine(Root, "build.bat"), Path.Combine(Root, "Preparar-Traduccion.bat") }) File.Delete(path);
            if (Directory.Exists(Path.Combine(Root, "out"))) Directory.Delete(Path.Combine(Root, "out"), true);
        }

        /// <summary>
        /// The source is set after construction, overriding whatever the constructor loaded from
        /// game-source.txt.
        /// </summary>
        static Form NewLauncher(string source = null) { var form = (Form)Activator.CreateInstance(LauncherType); if (source != null) Get<TextBox>(form, "gameSource").Text = source; return form; }
        static T Get<T>(Form form, string field) { return (T)LauncherType.GetField(field, Private).GetValue(form); }
        static string GamePath(Form form) { return (string)LauncherType.GetProperty("GamePath", Private).GetValue(form); }
        static string GameFolder(Form form) { return Path.GetDirectoryName(GamePath(form)); }
        /// <summary>
        /// Invokes with a null target, so only static methods work; arguments must match parameter
        /// types, such as the decimal fallback that Num takes.
        /// </summary>
        static object Call(string method, params object[] args) { return LauncherType.GetMethod(method, Private).Invoke(null, args); }
        /// <summary>
        /// Passes "?" as the default so a missing section or key reads back as "?".
        /// </summary>
        static string Ini(string text, string section, string key) { return (string)Call("Ini", text, section, key, "?"); }
        static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
        /// <summary>
        /// Flattens the control tree depth-first, each parent before its children.
        /// </summary>
        static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
        /// <summary>
        /// Single throws if no button or more than one carries the text; OnClick raises the Click
        /// handlers without any mouse input.
        /// </summary>
        static void Click(Form form, string text) { var button = All(form).OfType<Button>().Single(b => b.Text == text); button.GetType().GetMethod("OnClick", Private).Invoke(button, new object[] { EventArgs.Empty }); }
        static void Press(TextBox box, Keys key) { box.GetType().GetMethod("OnKeyDown", Private).Invoke(box, new object[] { new KeyEventArgs(key) }); }
        static string Status(Form form) { return Get<Label>(form, "status").Text; }
        /// <summary>Runs the action while a timer closes every message box it opens; returns their texts.</summary>
        static List<string> Answering(Action action) {
            // The WinForms timer ticks on the UI thread, and a modal message box pumps messages,
            // so ticks still fire while the action is blocked.
            var texts = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                // Depends on the message box being a form named MessageBoxForm with a private
                // msgbox_text field; ToList copies OpenForms before Close changes it.
                timer.Tick += (s, e) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) { texts.Add((string)box.GetType().GetField("msgbox_text", Private).GetValue(box)); box.Close(); } };
                // The action runs inside the using block, so the timer is disposed as soon as it
                // returns.
                timer.Start(); action();
            }
            return texts;
        }
        static void Prepare(Form form) {
            // The form must be disabled right after the click, showing that preparation runs in
            // the background.
            Click(form, "Preparar / castellano"); Assert.False(form.Enabled);
            // DoEvents lets work posted back to the UI thread run; the 30-second cap makes a hung
            // script fail the later asserts instead of blocking forever.
            for (var end = DateTime.Now.AddSeconds(30); !form.Enabled && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        }

        [Fact]
        public void OpensWithTheStoredValues() {
            // The stored source path ends in a newline, which the form must not show.
            Write(SourceFile, Copy + "\n");
            // The comment after # is ignored, 300 is clamped to the scale maximum of 200, and the
            // filtering value 3 matches no choice, so index 0 is shown.
            Write(Settings, "game_language = 'es-ES' # elegido\nrender_percent = 300\nanisotropic_filtering = 3\n");
            // The gamepad value -5, below every choice, lands on index 0 of padButtons[8].
            Write(Controls, "[keyboard]\na=Q\n[gamepad]\na=-5\n[camera]\ninvert_horizontal=0\n");
            using (var form = NewLauncher()) {
                Assert.Equal(Copy, Get<TextBox>(form, "gameSource").Text);
                Assert.Equal(1, Get<ComboBox>(form, "language").SelectedIndex);
                Assert.Equal(200, Get<NumericUpDown>(form, "scale").Value);
                Assert.Equal(0, Get<ComboBox>(form, "aniso").SelectedIndex);
                Assert.False(Get<CheckBox>(form, "invertX").Checked);
                Assert.Equal("Q", Get<Dictionary<string, TextBox>>(form, "keys")["a"].Text);
                Assert.Equal(0, Get<ComboBox[]>(form, "padButtons")[8].SelectedIndex);
            }
        }

        [Fact]
        public void AbsentFilesLeaveTheDefaultsAndAnUnreadableOneWarns() {
            using (var form = NewLauncher()) {
                Assert.Equal("", Get<TextBox>(form, "gameSource").Text);
                Assert.Equal(3, Get<ComboBox>(form, "aniso").SelectedIndex);
                Assert.Equal("W", Get<Dictionary<string, TextBox>>(form, "keys")["move_forward"].Text);
                Assert.Equal(1, Get<ComboBox[]>(form, "padButtons")[0].SelectedIndex);
            }
            // An exclusive FileShare.None handle makes the read fail, so the form must warn once
            // and still open with the default scale of 100 rather than 150.
            Write(Settings, "render_percent = 150\n"); Form locked = null;
            using (new FileStream(Settings, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) Assert.StartsWith("No se pudieron leer los ajustes: ", Answering(() => locked = NewLauncher()).Single());
            using (locked) Assert.Equal(100, Get<NumericUpDown>(locked, "scale").Value);
        }

        [Fact]
        public void PrepareBuildsTheGameThenTheSpanishPackage() {
            // Both stub scripts go into the root folder, where preparation is expected to find
            // them.
            foreach (var script in new[] { "build.bat", "Preparar-Traduccion.bat" }) File.Copy(Path.Combine(Stubs, script), Path.Combine(Root, script));
            using (var form = NewLauncher(Copy)) {
                Prepare(form);
                Assert.Equal("Preparación terminada. Ya puedes guardar y jugar.", Status(form));
                // The source is saved exactly as typed, with no trailing newline.
                Assert.Equal(Copy, File.ReadAllText(SourceFile));
                Assert.Contains("Juego compilado", File.ReadAllText(Log));
                // A second run must also succeed and leave the translation line in the log and
                // english.txt in the es-ES package.
                Prepare(form);
                Assert.Contains("Traducción generada", File.ReadAllText(Log));
                Assert.True(File.Exists(Path.Combine(GameFolder(form), "localization", "es-ES", "english.txt")));
            }
        }

        [Fact]
        public void PrepareRefusesAMissingCopyAndReportsAFailedScript() {
            File.Copy(Path.Combine(Stubs, "build.bat"), Path.Combine(Root, "build.bat"));
            // A source that does not exist is refused before game-source.txt or setup.log is
            // written.
            using (var form = NewLauncher(Path.Combine(Root, "nada"))) {
                Assert.Equal(new[] { "Selecciona tu ISO/XISO o carpeta extraída en Juego." }, Answering(() => Click(form, "Preparar / castellano")));
                Assert.False(File.Exists(SourceFile)); Assert.False(File.Exists(Log));
                // The root folder as source lets the build stub run and fail, logging the missing
                // default.xbe.
                Get<TextBox>(form, "gameSource").Text = Root;
                Prepare(form);
                Assert.Equal("No se pudo preparar. Consulta setup.log y los requisitos de README.", Status(form));
                Assert.Contains("default.xbe", File.ReadAllText(Log));
            }
        }

        [Fact]
        public void CastellanoIsSavedOnceItsPackageIsThere() {
            using (var form = NewLauncher(Copy)) {
                string package = Path.Combine(GameFolder(form), "localization", "es-ES");
                Write(Path.Combine(package, "gamedata", "english.xbr"), "x"); Write(Path.Combine(package, "english.txt"), "x");
                Get<ComboBox>(form, "language").SelectedIndex = 1; Get<CheckBox>(form, "largeText").Checked = true;
                Click(form, "Guardar");
            }
            string toml = File.ReadAllText(Settings);
            Assert.Contains("game_language = 'es-ES'", toml); Assert.Contains("large_text = true", toml);
        }

        [Fact]
        public void ProfilesAndGraphicsFieldsLandInSettings() {
            using (var form = NewLauncher(Copy)) {
                // The Calidad profile supplies the render, filtering and antialiasing values
                // checked in the saved file below.
                Click(form, "Calidad");
                Get<ComboBox>(form, "mode").SelectedIndex = 2; Get<NumericUpDown>(form, "width").Value = 1280; Get<NumericUpDown>(form, "height").Value = 720; Get<ComboBox>(form, "upscale").SelectedIndex = 1;
                Click(form, "Guardar");
                // The Original and restore clicks change only the form; the file read afterwards
                // still holds the values saved before them.
                Click(form, "Original");
                Assert.Equal(0, Get<ComboBox>(form, "aniso").SelectedIndex); Assert.False(Get<CheckBox>(form, "antialiasing").Checked); Assert.Equal(0, Get<NumericUpDown>(form, "sharpen").Value);
                Click(form, "Restaurar gráficos");
                Assert.Equal(3, Get<ComboBox>(form, "aniso").SelectedIndex); Assert.Equal(0, Get<ComboBox>(form, "mode").SelectedIndex); Assert.Equal(0, Get<NumericUpDown>(form, "width").Value);
            }
            string toml = File.ReadAllText(Settings);
            // Each expected line is followed by a newline so that, for example, width = 1280
            // cannot match width = 12800.
            foreach (var line in new[] { "render_percent = 150", "anisotropic_filtering = 16", "post_antialiasing = true", "display_mode = 'windowed'", "width = 1280", "height = 720", "nearest_upscale = true", "upscale_filter = 1" }) Assert.Contains(line + "\n", toml);
        }

        [Fact]
        public void CapturedKeysAndCameraLandInControls() {
            using (var form = NewLauncher(Copy)) {
                // Pressing Q in the move_forward box captures it as the binding, replacing the
                // default W.
                Press(Get<Dictionary<string, TextBox>>(form, "keys")["move_forward"], Keys.Q);
                Get<NumericUpDown>(form, "deadzone").Value = 9000; Get<CheckBox>(form, "invertY").Checked = true; Get<NumericUpDown>(form, "sensitivityX").Value = 150; Get<NumericUpDown>(form, "vibration").Value = 40;
                Click(form, "Guardar");
            }
            string ini = File.ReadAllText(Controls);
            Assert.Equal("Q", Ini(ini, "keyboard", "move_forward")); Assert.Equal("9000", Ini(ini, "controller", "deadzone")); Assert.Equal("40", Ini(ini, "controller", "vibration"));
            Assert.Equal("1", Ini(ini, "camera", "invert_vertical")); Assert.Equal("150", Ini(ini, "camera", "sensitivity_horizontal"));
        }

        [Fact]
        public void KeyCapturedNamesEachKind() {
            using (var form = NewLauncher()) {
                var box = Get<Dictionary<string, TextBox>>(form, "keys")["a"];
                // Letters keep their name, top-row and numpad digits both give the digit, Control
                // gives CTRL, other keys give the hex virtual-key code, and Delete clears to NONE.
                foreach (var pair in new Dictionary<Keys, string> { { Keys.G, "G" }, { Keys.D7, "7" }, { Keys.NumPad3, "3" }, { Keys.ControlKey, "CTRL" }, { Keys.F1, "0x70" }, { Keys.Delete, "NONE" } }) { Press(box, pair.Key); Assert.Equal(pair.Value, box.Text); }
            }
        }

        [Fact]
        public void GamepadChoicesAndRestoreLandInControls() {
            using (var form = NewLauncher(Copy)) {
                // The saved gamepad value is the choice index minus one: index 0 writes -1 and
                // index 16 writes 15.
                var pads = Get<ComboBox[]>(form, "padButtons"); pads[8].SelectedIndex = 0; pads[0].SelectedIndex = 16;
                Click(form, "Guardar");
                string ini = File.ReadAllText(Controls);
                Assert.Equal("-1", Ini(ini, "gamepad", "a")); Assert.Equal("15", Ini(ini, "gamepad", "dpad_up"));
                // Restoring the gamepad brings back a=8 and dpad_up=0 once saved.
                Click(form, "Restaurar mando"); Click(form, "Guardar");
                ini = File.ReadAllText(Controls);
                Assert.Equal("8", Ini(ini, "gamepad", "a")); Assert.Equal("0", Ini(ini, "gamepad", "dpad_up"));
            }
        }

        [Fact]
        public void SaveRewritesOnlyItsOwnKeys() {
            // The file holds a line comment, an inline comment and a key the launcher does not
            // manage.
            Write(Settings, "# mis ajustes\nfps_cap = 60 # tope\nmod = 'si'\n");
            Write(Controls, "; mis teclas\n[keyboard]\nmove_forward=Q\njump=J\n");
            using (var form = NewLauncher(Copy)) {
                Get<NumericUpDown>(form, "fps").Value = 30;
                Click(form, "Guardar");
                Assert.Equal("Opciones guardadas.", Status(form));
            }
            string toml = File.ReadAllText(Settings), ini = File.ReadAllText(Controls);
            // Only fps_cap changes and its inline comment is dropped; the launcher's other keys
            // follow these lines, hence StartsWith.
            Assert.StartsWith("# mis ajustes\nfps_cap = 30\nmod = 'si'\n", toml);
            // move_forward was loaded as Q and written back unchanged, so the existing lines stay
            // intact.
            Assert.StartsWith("; mis teclas\n[keyboard]\nmove_forward=Q\njump=J\n", ini);
        }

        [Fact]
        public void SaveAndPlayStartsTheGameAndCloses() {
            // The form is shown so that closing it disposes it.
            var form = NewLauncher(Copy); form.Show();
            // With no game binary at GamePath, saving and playing warns and leaves the form open.
            Assert.StartsWith("No se encontró ", Answering(() => Click(form, "Guardar y jugar")).Single());
            Assert.False(form.IsDisposed);
            string folder = GameFolder(form), gameLog = Path.Combine(folder, "game.log");
            File.Copy(Path.Combine(Stubs, "game"), GamePath(form));
            Get<CheckBox>(form, "diagnostic").Checked = true;
            Click(form, "Guardar y jugar");
            Assert.True(form.IsDisposed);
            // The game runs as a separate process, so the test polls up to ten seconds for its
            // log.
            for (var end = DateTime.Now.AddSeconds(10); !File.Exists(gameLog) && DateTime.Now < end; Thread.Sleep(50)) { }
            // Expected: the game folder, the two variables the diagnostic box adds, then the
            // default language and display mode.
            Assert.Equal(folder + " XBE_CAPTURE_DIR=captures XBE_PERF=1 game_language=en display_mode=borderless\n", File.ReadAllText(gameLog));
        }

        [Fact]
        public void SaveRefusesBeforeWritingAnything() {
            // These contents must survive every refused save below.
            Write(Settings, "# mío\nwidth = 0\n"); Write(Controls, "; mío\n");
            using (var form = NewLauncher()) {
                // Checks run in order: missing source, a width without a height, then Spanish
                // without its package; each refusal shows one message and writes nothing.
                Assert.Equal(new[] { "Selecciona tu ISO/XISO o carpeta extraída en Juego." }, Answering(() => Click(form, "Guardar")));
                Get<TextBox>(form, "gameSource").Text = Copy; Get<NumericUpDown>(form, "width").Value = 1920;
                Assert.Equal(new[] { "Pon 0 en anchura y altura para usar el escritorio, o indica ambas dimensiones." }, Answering(() => Click(form, "Guardar")));
                Get<NumericUpDown>(form, "height").Value = 1080; Get<ComboBox>(form, "language").SelectedIndex = 1;
                Assert.Equal(new[] { "No se encuentra el paquete de castellano. Vuelve a generar o instalar la traducción." }, Answering(() => Click(form, "Guardar")));
            }
            Assert.Equal("# mío\nwidth = 0\n", File.ReadAllText(Settings)); Assert.Equal("; mío\n", File.ReadAllText(Controls));
        }

        [Fact]
        public void TomlAndIniReadTheirValues() {
            // The [video] header does not hide width, the # comment is cut, double quotes are
            // stripped and an absent key gives the default.
            string toml = "[video]\nwidth = 1280 # px\ngame_language = \"es-ES\"\n";
            Assert.Equal("1280", Call("Toml", toml, "width", "0")); Assert.Equal("es-ES", Call("Toml", toml, "game_language", "en")); Assert.Equal("0", Call("Toml", toml, "height", "0"));
            // The same key is kept apart per section, the ; comment is cut, and a missing key or
            // section gives the default.
            string ini = "[keyboard]\na=SPACE ; salto\n[gamepad]\na=8\n";
            Assert.Equal("SPACE", Ini(ini, "keyboard", "a")); Assert.Equal("8", Ini(ini, "gamepad", "a")); Assert.Equal("?", Ini(ini, "keyboard", "b")); Assert.Equal("?", Ini(ini, "camera", "a"));
        }

        [Fact]
        public void SetTomlAndSetIniRewriteOnlyTheirKey() {
            string nl = Environment.NewLine;
            // Only the first width line is replaced; its indentation stays, its trailing comment
            // is dropped and the later duplicate is untouched.
            Assert.Equal("# c\n  width = 9\nwidth = 2\n", Call("SetToml", "# c\n  width = 1 # old\nwidth = 2\n", "width", "9"));
            // A missing key is appended at the end, with Environment.NewLine as the line ending.
            Assert.Equal("# c" + nl + "fps_cap = 60" + nl, Call("SetToml", "# c\n", "fps_cap", "60"));
            string ini = "; c\n[keyboard]\na=Q\n[gamepad]\na=8\na=9\n";
            Assert.Equal("; c\n[keyboard]\na=Q\n[gamepad]\na=-1\na=9\n", Call("SetIni", ini, "gamepad", "a", "-1"));
            // A missing key is inserted after the last line of its section, before the next
            // header.
            Assert.Equal("; c\n[keyboard]\na=Q" + nl + "b=E" + nl + "[gamepad]\na=8\na=9\n", Call("SetIni", ini, "keyboard", "b", "E"));
            // A missing section is appended at the end with its header and the key.
            Assert.Equal("; c\n[keyboard]\na=Q\n[gamepad]\na=8\na=9" + nl + "[camera]" + nl + "invert_vertical=1" + nl, Call("SetIni", ini, "camera", "invert_vertical", "1"));
        }

        [Fact]
        public void NumClampsIntegersAndFallsBackUnclamped() {
            var box = new NumericUpDown { Minimum = 50, Maximum = 200 };
            // Integers are clamped to the box range: 300 becomes 200 and -4 becomes 50.
            Assert.Equal(200m, Call("Num", "300", 100m, box)); Assert.Equal(50m, Call("Num", "-4", 100m, box));
            // Non-integer or empty text returns the fallback unclamped, so 7 comes back even
            // though the minimum is 50.
            Assert.Equal(7m, Call("Num", "1.5", 7m, box)); Assert.Equal(7m, Call("Num", "", 7m, box));
        }
    }
}
