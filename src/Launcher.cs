/*
 * A Windows Forms window that edits the game's settings and controls, remembers where the user's
 * game copy is, and can prepare or launch the game. The constructor builds five tabs whose
 * controls are fields, then LoadValues fills them from game-source.txt, a TOML settings file and
 * an INI controls file, using the Toml and Ini regex readers and clamping numbers through Num.
 * Save checks the inputs, rewrites only its own keys with SetToml and SetIni so other text
 * survives, and writes each file through WriteFile's temporary file. PrepareGame runs RunSetup on
 * a worker thread, which logs a batch script's output to setup.log.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AzurikLauncher {
    internal sealed class Launcher : Form {
        /// <summary>
        /// Every path the launcher reads or writes is built from the folder holding its own
        /// executable, so the out/build/release layout must sit beside it.
        /// </summary>
        private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The settings file sits in the same folder as Azurik.exe; Save also finds the
        /// localization package relative to GamePath's directory.
        /// </summary>
        private string SettingsPath { get { return Path.Combine(root, "out", "build", "release", "settings.toml"); } }
        private string ControlsPath { get { return Path.Combine(root, "controles.ini"); } }
        private string GamePath { get { return Path.Combine(root, "out", "build", "release", "Azurik.exe"); } }

        /// <summary>
        /// The mode index is 0 borderless, 1 fullscreen and 2 windowed; LoadValues and Save both
        /// use this mapping.
        /// </summary>
        readonly ComboBox mode = new ComboBox();
        /// <summary>
        /// The aniso index maps to the stored values 0, 2, 4, 8 and 16. Index 0 ("Del juego") is
        /// written as "0".
        /// </summary>
        readonly ComboBox aniso = new ComboBox();
        readonly ComboBox language = new ComboBox();
        /// <summary>
        /// The upscale index 0–2 is stored directly as upscale_filter, and index 1 also writes
        /// nearest_upscale as true.
        /// </summary>
        readonly ComboBox upscale = new ComboBox();
        /// <summary>
        /// The ranges come from InitNumber in GraphicsTab. Num clamps loaded values to those
        /// ranges, so the tabs must be built before LoadValues runs.
        /// </summary>
        readonly NumericUpDown width = new NumericUpDown(), height = new NumericUpDown(), scale = new NumericUpDown(), fps = new NumericUpDown(), sharpen = new NumericUpDown();
        readonly NumericUpDown brightness = new NumericUpDown(), contrast = new NumericUpDown(), saturation = new NumericUpDown();
        readonly NumericUpDown deadzone = new NumericUpDown(), sensitivityX = new NumericUpDown(), sensitivityY = new NumericUpDown(), vibration = new NumericUpDown();
        /// <summary>
        /// The nearest box is never placed on a tab; LoadValues uses its state only to pick the
        /// fallback for upscale_filter.
        /// </summary>
        readonly CheckBox diagnostic = new CheckBox(), largeText = new CheckBox(), vsync = new CheckBox(), antialiasing = new CheckBox(), nearest = new CheckBox(), invertX = new CheckBox(), invertY = new CheckBox();
        /// <summary>
        /// padIds, padNames and padButtons are parallel, 16 entries in the same order. A combo's
        /// item index is the physical button number plus one, and item 0 means disabled.
        /// </summary>
        readonly string[] padIds = { "dpad_up","dpad_down","dpad_left","dpad_right","start","back","left_click","right_click","a","b","x","y","black","white","left_trigger","right_trigger" };
        readonly string[] padNames = { "Cruceta arriba","Cruceta abajo","Cruceta izquierda","Cruceta derecha","Start","Back","Clic stick izquierdo","Clic stick derecho","A","B","X","Y","Negro / RB","Blanco / LB","Gatillo izquierdo","Gatillo derecho" };
        readonly ComboBox[] padButtons = new ComboBox[16];
        /// <summary>
        /// Maps each keyboard action id to its capture box. ControlsTab fills it, LoadValues writes
        /// into it and Save walks it to write the [keyboard] section.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, TextBox> keys = new System.Collections.Generic.Dictionary<string, TextBox>();
        /// <summary>
        /// ids, names and defaults are parallel arrays of 24 entries. defaults[i] is the key name
        /// used when the INI has no entry for ids[i].
        /// </summary>
        readonly string[] ids = { "move_forward","move_back","move_left","move_right","camera_up","camera_down","camera_left","camera_right","a","b","x","y","black","white","left_trigger","right_trigger","start","back","left_click","right_click","dpad_up","dpad_down","dpad_left","dpad_right" };
        readonly string[] names = { "Avanzar","Retroceder","Mover a la izquierda","Mover a la derecha","Cámara arriba","Cámara abajo","Cámara izquierda","Cámara derecha","Botón A","Botón B","Botón X","Botón Y","Botón negro","Botón blanco","Gatillo izquierdo","Gatillo derecho","Inicio","Atrás","Clic izquierdo","Clic derecho","Cruceta arriba","Cruceta abajo","Cruceta izquierda","Cruceta derecha" };
        readonly string[] defaults = { "W","S","A","D","I","K","J","L","SPACE","E","Q","R","X","Z","SHIFT","CTRL","ENTER","BACKSPACE","C","V","UP","DOWN","LEFT","RIGHT" };
        /// <summary>
        /// The box is read-only, so its text comes only from the browse dialogs or from
        /// game-source.txt.
        /// </summary>
        readonly TextBox gameSource = new TextBox { ReadOnly = true };
        readonly Label status = new Label();

        /// <summary>
        /// The layout has a 73 px title row, a tab area that takes the remaining height, and a 68
        /// px button bar. The tabs are created before LoadValues because the loader writes into
        /// their controls.
        /// </summary>
        public Launcher() {
            Text = "Azurik — Lanzador"; StartPosition = FormStartPosition.CenterScreen; Size = new Size(730, 690);
            MinimumSize = new Size(600, 580); Font = new Font("Segoe UI", 9.5f); BackColor = Color.FromArgb(25, 29, 39); ForeColor = Color.White;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 73)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            var title = new Label { Text = "AZURIK  ·  RISE OF PERATHIA\nConfiguración y acceso al juego", Font = new Font("Segoe UI", 17, FontStyle.Bold), ForeColor = Color.FromArgb(134, 207, 232), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(title, 0, 0);
            var tabs = new TabControl { Dock = DockStyle.Fill }; tabs.TabPages.Add(GameTab()); tabs.TabPages.Add(LanguageTab()); tabs.TabPages.Add(GraphicsTab()); tabs.TabPages.Add(ControlsTab()); tabs.TabPages.Add(GamepadTab());
            layout.Controls.Add(tabs, 0, 1);
            var bar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
            status.Text = "Los cambios se aplican al iniciar el juego."; status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft; status.AutoEllipsis = true; bar.Controls.Add(status, 0, 0);
            // Save(false) only writes the files; Save(true) also starts the game and closes the
            // launcher.
            var save = Button("Guardar"); save.Click += (s, e) => Save(false); bar.Controls.Add(save, 1, 0);
            var play = Button("Guardar y jugar"); play.BackColor = Color.FromArgb(41, 110, 133); play.Click += (s, e) => Save(true); bar.Controls.Add(play, 2, 0);
            layout.Controls.Add(bar, 0, 2); Controls.Add(layout);
            // If loading throws partway, the fields already set keep their loaded values and the
            // rest keep their InitNumber or empty defaults; the window still opens.
            try { LoadValues(); } catch (Exception ex) { MessageBox.Show(this, "No se pudieron leer los ajustes: " + ex.Message, "Azurik", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        Button Button(string text) { return new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(52, 61, 76), ForeColor = Color.White, Margin = new Padding(4, 12, 4, 12) }; }
        TabPage GameTab() {
            var page = new TabPage("Juego") { BackColor = Color.FromArgb(32, 38, 50), ForeColor = Color.White }; var grid = Grid(7); page.Controls.Add(grid);
            Add(grid, 0, "Tu copia del juego", gameSource);
            // Picking an image only fills the box. Nothing is written until SaveSource runs from
            // Save or PrepareGame.
            var browseIso = new Button { Text = "Elegir ISO / XISO" }; browseIso.Click += (s, e) => { using (var dialog = new OpenFileDialog { Filter = "Imagen Xbox|*.iso;*.xiso|Todos los archivos|*.*" }) if (dialog.ShowDialog(this) == DialogResult.OK) gameSource.Text = dialog.FileName; }; Add(grid, 1, "Imagen de disco", browseIso);
            var browseFolder = new Button { Text = "Elegir carpeta extraída" }; browseFolder.Click += (s, e) => { using (var dialog = new FolderBrowserDialog { Description = "Carpeta que contiene default.xbe", ShowNewFolderButton = false }) if (dialog.ShowDialog(this) == DialogResult.OK) gameSource.Text = dialog.SelectedPath; }; Add(grid, 2, "XISO extraído", browseFolder);
            var prepare = new Button { Text = "Preparar / castellano" }; prepare.Click += (s, e) => PrepareGame(); Add(grid, 3, "Primera instalación", prepare);
            AddText(grid, 4, "Aporta tu propia copia. El proyecto no incluye archivos del juego.");
            AddText(grid, 5, "Paquete precompilado: selecciona tu copia y pulsa Guardar y jugar.");
            AddText(grid, 6, "Preparar genera el castellano (requiere Python y Pillow). Desde código también compila.");
            return page;
        }
        /// <summary>
        /// Accepts either an existing file or an existing folder, so an empty or stale path fails
        /// both checks and nothing is written. Both PrepareGame and Save call it first and stop
        /// when it returns false.
        /// </summary>
        bool SaveSource() {
            if (!File.Exists(gameSource.Text) && !Directory.Exists(gameSource.Text)) { MessageBox.Show(this, "Selecciona tu ISO/XISO o carpeta extraída en Juego."); return false; }
            WriteFile(Path.Combine(root, "game-source.txt"), gameSource.Text); return true;
        }
        /// <summary>
        /// Disables the whole form while the setup runs, so a second preparation or a save can't
        /// start meanwhile. The finally block re-enables it even when RunSetup throws.
        /// </summary>
        async void PrepareGame() {
            if (!SaveSource()) return;
            Enabled = false; status.Text = "Preparando el juego; puede tardar varios minutos…";
            // An exit code of 0 counts as success and any other code as failure. The await resumes
            // on the UI thread, so status is set directly.
            try { int code = await System.Threading.Tasks.Task.Run<int>(RunSetup); status.Text = code == 0 ? "Preparación terminada. Ya puedes guardar y jugar." : "No se pudo preparar. Consulta setup.log y los requisitos de README."; }
            catch (Exception ex) { status.Text = "Error: " + ex.Message; }
            finally { Enabled = true; }
        }
        TabPage LanguageTab() {
            var page = new TabPage("Idioma") { BackColor = Color.FromArgb(32, 38, 50), ForeColor = Color.White }; var grid = Grid(7); page.Controls.Add(grid);
            // Index 0 is saved as 'en' and index 1 as 'es-ES'.
            language.DropDownStyle = ComboBoxStyle.DropDownList; language.Items.AddRange(new object[] { "English", "Castellano" });
            Add(grid, 0, "Idioma del juego", language);
            AddText(grid, 1, "Castellano: menús, avisos y tutoriales traducidos.");
            AddText(grid, 2, "Las voces y las cinemáticas mantienen el audio original en inglés.");
            AddText(grid, 3, "Guarda la elección y abre el juego para aplicar el idioma.");
            AddText(grid, 4, "Puedes volver a English en cualquier momento.");
            largeText.Text = "Ampliar avisos y tutoriales"; Add(grid, 5, "Texto en castellano", largeText);
            AddText(grid, 6, "La letra crece donde hay espacio; los mensajes largos se ajustan al panel.");
            return page;
        }
        TabPage GraphicsTab() {
            // Nineteen rows, 0 to 18, match the Add calls below.
            var page = new TabPage("Imagen y rendimiento") { BackColor = Color.FromArgb(32, 38, 50), ForeColor = Color.White, AutoScroll = true }; var grid = Grid(19); page.Controls.Add(grid);
            mode.DropDownStyle = aniso.DropDownStyle = ComboBoxStyle.DropDownList; mode.Items.AddRange(new object[] { "Ventana sin bordes", "Pantalla completa", "Ventana" }); aniso.Items.AddRange(new object[] { "Del juego", "2×", "4×", "8×", "16×" });
            // A width and height of 0 mean the desktop size; the maximums allow up to 7680×4320.
            InitNumber(width, 0, 7680, 0); InitNumber(height, 0, 4320, 0); InitNumber(scale, 50, 200, 100); InitNumber(fps, 0, 240, 60); InitNumber(sharpen, 0, 100, 20);
            InitNumber(brightness, 50, 150, 100); InitNumber(contrast, 50, 150, 100); InitNumber(saturation, 0, 150, 100);
            Add(grid, 0, "Modo de pantalla", mode); Add(grid, 1, "Anchura (0 = escritorio)", width); Add(grid, 2, "Altura (0 = escritorio)", height); Add(grid, 3, "Resolución interna (%)", scale); Add(grid, 4, "Límite de FPS (0 = sin límite)", fps); Add(grid, 5, "Filtro anisotrópico", aniso);
            vsync.Text = "Activada"; antialiasing.Text = "Activado"; nearest.Text = "Píxel nítido (sin filtro bilineal)"; Add(grid, 6, "Sincronización vertical", vsync); Add(grid, 7, "Suavizado de bordes", antialiasing); Add(grid, 8, "Nitidez (0–100)", sharpen);
            upscale.DropDownStyle = ComboBoxStyle.DropDownList; upscale.Items.AddRange(new object[] { "Bilineal (rápido)", "Píxel nítido", "Bicúbico (suave)" }); Add(grid, 9, "Reescalado", upscale);
            Add(grid, 10, "Brillo (100 = original)", brightness); Add(grid, 11, "Contraste (100 = original)", contrast); Add(grid, 12, "Saturación (100 = original)", saturation);
            AddText(grid, 13, "Resolución interna: 100% es el valor normal; 75% puede mejorar el rendimiento.");
            AddText(grid, 14, "Los filtros se aplican a la imagen final. Se leen al arrancar el juego.");
            AddText(grid, 15, "Para un tamaño personalizado, indica anchura y altura; 0 en ambos usa el escritorio.");
            var profile = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // Each button passes its own profile name, because a C# foreach variable is captured
            // fresh on each iteration.
            foreach (string name in new[] { "Original", "Equilibrado", "Calidad" }) { var button = new Button { Text = name, AutoSize = true }; button.Click += (s, e) => ApplyProfile(name); profile.Controls.Add(button); }
            // "Restaurar" takes the same branches as "Equilibrado" in ApplyProfile, and in
            // addition resets the display mode and size.
            grid.Controls.Add(profile, 0, 16); grid.SetColumnSpan(profile, 2); var restore = new Button { Text = "Restaurar gráficos", Dock = DockStyle.Fill }; restore.Click += (s, e) => ApplyProfile("Restaurar"); Add(grid, 17, "Valores recomendados", restore);
            diagnostic.Text = "Registrar tiempos por fotograma"; Add(grid, 18, "Diagnóstico opcional", diagnostic);
            return page;
        }
        /// <summary>
        /// Profiles only change the controls; nothing is written until Save. Trace: "Original"
        /// gives 100%, aniso index 0, no antialiasing and sharpen 0. "Calidad" gives 150%, index 4
        /// (16×), antialiasing and sharpen 20. Any other name gives 100%, index 3 (8×),
        /// antialiasing and 20. Every profile also resets the upscale filter to bilinear, the
        /// colour values to 100, vsync to on and the fps cap to 60.
        /// </summary>
        void ApplyProfile(string name) {
            scale.Value = name == "Calidad" ? 150 : 100;
            aniso.SelectedIndex = name == "Original" ? 0 : name == "Calidad" ? 4 : 3;
            antialiasing.Checked = name != "Original";
            sharpen.Value = name == "Original" ? 0 : 20;
            upscale.SelectedIndex = 0;
            brightness.Value = contrast.Value = saturation.Value = 100;
            vsync.Checked = true;
            fps.Value = 60;
            // Only the restore button resets the display mode and resolution; the three named
            // profiles keep the user's output size.
            if (name == "Restaurar") { mode.SelectedIndex = 0; width.Value = height.Value = 0; }
            // "Equilibrado" and "Restaurar" share the last message.
            status.Text = name == "Original" ? "Original: filtros del juego; conserva la resolución de salida." : name == "Calidad" ? "Calidad: 150% de resolución interna; mayor coste de GPU." : "100% interno, filtro 8× y suavizado. Guarda para aplicar.";
        }
        TabPage ControlsTab() {
            var page = new TabPage("Controles y accesibilidad") { BackColor = Color.FromArgb(32, 38, 50), ForeColor = Color.White, AutoScroll = true };
            // Eight fixed rows plus one row per action, giving 8 + 24 = 32 rows.
            var grid = Grid(8 + ids.Length); page.Controls.Add(grid);
            InitNumber(deadzone, 0, 30000, 6000); deadzone.Increment = 500; Add(grid, 0, "Zona muerta del mando", deadzone);
            invertX.Text = "Invertir giro lateral de cámara"; Add(grid, 1, "Cámara", invertX);
            invertY.Text = "Invertir giro vertical"; Add(grid, 2, "Cámara vertical", invertY);
            InitNumber(sensitivityX, 25, 200, 100); InitNumber(sensitivityY, 25, 200, 100); InitNumber(vibration, 0, 100, 100);
            Add(grid, 3, "Sensibilidad horizontal (%)", sensitivityX); Add(grid, 4, "Sensibilidad vertical (%)", sensitivityY); Add(grid, 5, "Intensidad de vibración (%)", vibration);
            AddText(grid, 6, "Haz clic en una casilla y pulsa la tecla que quieras asignar. Supr la desactiva.");
            AddText(grid, 7, "El mando y el teclado pueden usarse a la vez.");
            for (int i = 0; i < ids.Length; i++) {
                // Tag keeps the action id. ReadOnly together with ShortcutsEnabled = false stops
                // typing or Ctrl shortcuts from editing the text, so only KeyCaptured changes it.
                var box = new TextBox { ReadOnly = true, Dock = DockStyle.Fill, TextAlign = HorizontalAlignment.Center, BackColor = Color.FromArgb(51, 60, 76), ForeColor = Color.White, Tag = ids[i], ShortcutsEnabled = false };
                // Marking KeyPress handled keeps the typed character from reaching the box after
                // KeyCaptured has set the text.
                box.KeyDown += KeyCaptured; box.KeyPress += (s, e) => e.Handled = true; keys[ids[i]] = box; Add(grid, 8 + i, names[i], box);
            }
            return page;
        }
        TabPage GamepadTab() {
            var page = new TabPage("Mando") { BackColor = Color.FromArgb(32, 38, 50), ForeColor = Color.White, AutoScroll = true }; var grid = Grid(18); page.Controls.Add(grid);
            AddText(grid, 0, "Para cada acción del juego, elige el botón físico que la activa.");
            // Each combo holds "Desactivado" at index 0 and the 16 physical buttons at indexes 1
            // to 16, in padNames order.
            for (int i = 0; i < padIds.Length; i++) { var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; box.Items.Add("Desactivado"); box.Items.AddRange(padNames); padButtons[i] = box; Add(grid, i + 1, padNames[i], box); }
            // Restoring maps each action to the physical button of the same position (index i +
            // 1), which is the same identity mapping LoadValues falls back to.
            var restore = new Button { Text = "Restaurar mando", Dock = DockStyle.Fill }; restore.Click += (s, e) => { for (int i = 0; i < padIds.Length; i++) padButtons[i].SelectedIndex = i + 1; }; grid.Controls.Add(restore, 0, 17); grid.SetColumnSpan(restore, 2);
            return page;
        }
        /// <summary>
        /// Two columns split 56/44 with fixed 39 px rows. The grid is docked to the top with
        /// AutoSize, so pages with AutoScroll can scroll grids taller than the tab.
        /// </summary>
        TableLayoutPanel Grid(int rows) {
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = rows, Padding = new Padding(15) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44)); for (int i = 0; i < rows; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 39)); return grid;
        }
        /// <summary>
        /// The label goes in column 0 and the control in column 1. The control's margin and dock
        /// are overwritten, so callers' settings for them are lost.
        /// </summary>
        void Add(TableLayoutPanel g, int row, string label, Control c) { g.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, row); c.Margin = new Padding(2, 5, 2, 5); c.Dock = DockStyle.Fill; g.Controls.Add(c, 1, row); }
        /// <summary>
        /// Explanatory text spans both columns, so it can be wider than the label column.
        /// </summary>
        void AddText(TableLayoutPanel g, int row, string text) { var label = new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(185, 197, 212) }; g.Controls.Add(label, 0, row); g.SetColumnSpan(label, 2); }
        /// <summary>
        /// Minimum and Maximum are set before Value because NumericUpDown throws when Value lies
        /// outside its current range.
        /// </summary>
        void InitNumber(NumericUpDown n, int min, int max, int val) { n.Minimum = min; n.Maximum = max; n.Value = val; n.ThousandsSeparator = true; }
        /// <summary>
        /// Turns a key press into the name stored in the INI. Delete gives "NONE", letters give
        /// their name ("Q"), and top-row and numpad digits both give the bare digit (D7 and NumPad7
        /// both give "7"). Named keys come from the map, and any other code from 1 to 255 gives hex
        /// (F1 gives "0x70"). Letter codes lie below the numpad codes, so the key &gt;= NumPad0
        /// test only separates numpad digits from letters.
        /// </summary>
        void KeyCaptured(object sender, KeyEventArgs e) {
            var box = (TextBox)sender; Keys key = e.KeyCode; string value;
            if (key == Keys.Delete) value = "NONE";
            else if ((key >= Keys.A && key <= Keys.Z) || (key >= Keys.D0 && key <= Keys.D9) || (key >= Keys.NumPad0 && key <= Keys.NumPad9)) value = (key >= Keys.D0 && key <= Keys.D9) ? (key - Keys.D0).ToString() : (key >= Keys.NumPad0 ? (key - Keys.NumPad0).ToString() : key.ToString());
            else {
                // Shift, Control and Alt arrive as the generic ShiftKey, ControlKey and Menu
                // codes, so left and right variants are not told apart.
                var map = new System.Collections.Generic.Dictionary<Keys, string> { { Keys.Space, "SPACE" }, { Keys.Return, "ENTER" }, { Keys.Back, "BACKSPACE" }, { Keys.Tab, "TAB" }, { Keys.ShiftKey, "SHIFT" }, { Keys.ControlKey, "CTRL" }, { Keys.Menu, "ALT" }, { Keys.Up, "UP" }, { Keys.Down, "DOWN" }, { Keys.Left, "LEFT" }, { Keys.Right, "RIGHT" } };
                // A key code outside 1–255 is swallowed and the box keeps its previous text.
                if (!map.TryGetValue(key, out value)) { int virtualKey = (int)key; if (virtualKey > 0 && virtualKey < 256) value = "0x" + virtualKey.ToString("X2"); else { e.SuppressKeyPress = true; return; } }
            }
            // SuppressKeyPress also cancels the KeyPress and the character, so the box shows only
            // the mapped name.
            box.Text = value; e.SuppressKeyPress = true; e.Handled = true;
        }
        /// <summary>
        /// Takes the first line anywhere in the text whose key matches, ignoring TOML tables, and
        /// captures up to a '#' or the line end. It trims spaces and then quote characters, so
        /// `game_language = 'es-ES' # x` yields es-ES. Anchoring at line start keeps "width" from
        /// matching "max_width".
        /// </summary>
        static string Toml(string text, string key, string fallback) { var match = Regex.Match(text, "(?m)^\\s*" + Regex.Escape(key) + "\\s*=\\s*([^#\\r\\n]+)"); return match.Success ? match.Groups[1].Value.Trim().Trim('\'', '"') : fallback; }
        static string Ini(string text, string section, string key, string fallback) {
            // (?s) lets the body span lines, and the lazy body stops at the next line starting
            // with '[' or at the end of the text. If the section is missing, the fallback is
            // returned.
            var sectionMatch = Regex.Match(text, "(?ms)^\\[" + Regex.Escape(section) + "\\]\\s*\\r?\\n(?<body>.*?)(?=^\\[|\\z)");
            if (!sectionMatch.Success) return fallback;
            // Within the section, the value runs up to a ';' or the line end and is trimmed; only
            // the first matching line counts.
            var keyMatch = Regex.Match(sectionMatch.Groups["body"].Value, "(?m)^\\s*" + Regex.Escape(key) + "\\s*=\\s*([^;\\r\\n]*)");
            return keyMatch.Success ? keyMatch.Groups[1].Value.Trim() : fallback;
        }
        /// <summary>
        /// Only plain integers parse under the invariant culture, so "1.5" or "" returns the
        /// fallback, which is itself not clamped. Parsed values are clamped to the box's range, so
        /// an fps_cap of "500" becomes 240.
        /// </summary>
        static decimal Num(string s, decimal fallback, NumericUpDown box) { decimal value; if (!decimal.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return fallback; return Math.Max(box.Minimum, Math.Min(box.Maximum, value)); }
        /// <summary>
        /// A missing file is read as empty text, so every control takes its fallback. nearest is
        /// set before upscale because it picks that field's fallback.
        /// </summary>
        void LoadValues() {
            string sourcePath = Path.Combine(root, "game-source.txt"); gameSource.Text = File.Exists(sourcePath) ? File.ReadAllText(sourcePath, Encoding.UTF8).Trim() : "";
            string toml = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : "";
            string ini = File.Exists(ControlsPath) ? File.ReadAllText(ControlsPath) : "";
            largeText.Checked = Toml(toml, "large_text", "false") == "true";
            // Only the exact value es-ES selects Castellano; any other value selects English.
            language.SelectedIndex = Toml(toml, "game_language", "en") == "es-ES" ? 1 : 0;
            string display = Toml(toml, "display_mode", "borderless"); mode.SelectedIndex = display == "fullscreen" ? 1 : display == "windowed" ? 2 : 0;
            width.Value = Num(Toml(toml, "width", "0"), 0, width); height.Value = Num(Toml(toml, "height", "0"), 0, height); scale.Value = Num(Toml(toml, "render_percent", "100"), 100, scale); fps.Value = Num(Toml(toml, "fps_cap", "60"), 60, fps);
            // "0" and any unrecognised value select index 0, "Del juego".
            string filter = Toml(toml, "anisotropic_filtering", "8"); aniso.SelectedIndex = filter == "2" ? 1 : filter == "4" ? 2 : filter == "8" ? 3 : filter == "16" ? 4 : 0;
            // A throwaway 0–2 NumericUpDown lets Num clamp the filter index, so "7" becomes 2.
            vsync.Checked = Toml(toml, "vsync", "true") == "true"; antialiasing.Checked = Toml(toml, "post_antialiasing", "true") == "true"; brightness.Value = Num(Toml(toml, "post_brightness", "100"), 100, brightness); contrast.Value = Num(Toml(toml, "post_contrast", "100"), 100, contrast); saturation.Value = Num(Toml(toml, "post_saturation", "100"), 100, saturation); sharpen.Value = Num(Toml(toml, "post_sharpen", "20"), 20, sharpen); nearest.Checked = Toml(toml, "nearest_upscale", "false") == "true"; upscale.SelectedIndex = (int)Num(Toml(toml, "upscale_filter", nearest.Checked ? "1" : "0"), 0, new NumericUpDown { Minimum = 0, Maximum = 2 }); diagnostic.Checked = Toml(toml, "diagnostic_frames", "false") == "true";
            // A missing invert_horizontal defaults to "1", so horizontal inversion starts on. Any
            // value other than "0" counts as enabled for both inversion keys.
            deadzone.Value = Num(Ini(ini, "controller", "deadzone", "6000"), 6000, deadzone); invertX.Checked = Ini(ini, "camera", "invert_horizontal", "1") != "0"; invertY.Checked = Ini(ini, "camera", "invert_vertical", "0") != "0"; sensitivityX.Value = Num(Ini(ini, "camera", "sensitivity_horizontal", "100"), 100, sensitivityX); sensitivityY.Value = Num(Ini(ini, "camera", "sensitivity_vertical", "100"), 100, sensitivityY); vibration.Value = Num(Ini(ini, "controller", "vibration", "100"), 100, vibration);
            // Stored values are physical button numbers, with -1 meaning disabled. They are
            // clamped to -1..15 and shifted by one: "3" selects Cruceta derecha, "-5" selects
            // Desactivado, and an unparsable value falls back to i, the same-position button.
            for (int i = 0; i < padIds.Length; i++) { int value; if (!int.TryParse(Ini(ini, "gamepad", padIds[i], i.ToString()), out value)) value = i; padButtons[i].SelectedIndex = Math.Max(-1, Math.Min(15, value)) + 1; }
            // Key names are copied as they are, without checking that KeyCaptured could have
            // produced them.
            for (int i = 0; i < ids.Length; i++) keys[ids[i]].Text = Ini(ini, "keyboard", ids[i], defaults[i]);
        }
        /// <summary>
        /// Replaces everything after the first matching "key = " prefix, including any trailing
        /// comment, and keeps the original spacing. A missing key is appended at the end of the
        /// file, which places it in whatever TOML table comes last.
        /// </summary>
        static string SetToml(string text, string key, string value) { var regex = new Regex("(?m)^(\\s*" + Regex.Escape(key) + "\\s*=\\s*)[^\\r\\n]*"); return regex.IsMatch(text) ? regex.Replace(text, m => m.Groups[1].Value + value, 1) : text.TrimEnd() + Environment.NewLine + key + " = " + value + Environment.NewLine; }
        /// <summary>
        /// A missing section is appended with its key. Otherwise the first key line in the body is
        /// replaced by key=value, or the pair is added at the end of the body, and the body is
        /// spliced back between the header and the rest of the text.
        /// </summary>
        static string SetIni(string text, string section, string key, string value) { var sectionRegex = new Regex("(?ms)^(\\[" + Regex.Escape(section) + "\\]\\s*\\r?\\n)(.*?)(?=^\\[|\\z)"); var match = sectionRegex.Match(text); if (!match.Success) return text.TrimEnd() + Environment.NewLine + "[" + section + "]" + Environment.NewLine + key + "=" + value + Environment.NewLine; string body = match.Groups[2].Value; var keyRegex = new Regex("(?m)^\\s*" + Regex.Escape(key) + "\\s*=[^\\r\\n]*"); body = keyRegex.IsMatch(body) ? keyRegex.Replace(body, key + "=" + value, 1) : body.TrimEnd() + Environment.NewLine + key + "=" + value + Environment.NewLine; return text.Substring(0, match.Index) + match.Groups[1].Value + body + text.Substring(match.Index + match.Length); }
        /// <summary>
        /// Writes UTF-8 without a BOM to a sibling .tmp file, then swaps it in with File.Replace,
        /// or with Move for a new file. If the write fails, the existing file is left as it was.
        /// </summary>
        static void WriteFile(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = path + ".launcher.tmp"; File.WriteAllText(temp, text, new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
        /// <summary>
        /// Checks run before any settings are written: source path, resolution pair, then the
        /// language package. Both file texts are then built in memory and written settings first,
        /// and the game starts only after both writes. Any exception shows an error, but
        /// game-source.txt, and possibly settings.toml, may already have been written.
        /// </summary>
        void Save(bool play) {
            try {
                if (!SaveSource()) return;
                // Width and height must both be zero or both be non-zero, so 1920×0 is rejected.
                if ((width.Value == 0) != (height.Value == 0)) { MessageBox.Show(this, "Pon 0 en anchura y altura para usar el escritorio, o indica ambas dimensiones.", "Resolución", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // Castellano needs both package files under localization/es-ES next to the
                // executable before anything else is saved.
                if (language.SelectedIndex == 1) {
                    string packageRoot = Path.Combine(Path.GetDirectoryName(GamePath), "localization", "es-ES");
                    if (!File.Exists(Path.Combine(packageRoot, "gamedata", "english.xbr")) || !File.Exists(Path.Combine(packageRoot, "english.txt"))) { MessageBox.Show(this, "No se encuentra el paquete de castellano. Vuelve a generar o instalar la traducción.", "Idioma", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                }
                // The current file is read first so keys and comments the launcher doesn't manage
                // are kept.
                string toml = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : "";
                toml = SetToml(toml, "large_text", largeText.Checked ? "true" : "false");
                // Strings are written single-quoted; Toml strips the quotes again on read.
                toml = SetToml(toml, "game_language", language.SelectedIndex == 1 ? "'es-ES'" : "'en'");
                var values = new System.Collections.Generic.Dictionary<string, string> {
                    { "display_mode", "'" + (mode.SelectedIndex == 1 ? "fullscreen" : mode.SelectedIndex == 2 ? "windowed" : "borderless") + "'" }, { "width", width.Value.ToString(CultureInfo.InvariantCulture) }, { "height", height.Value.ToString(CultureInfo.InvariantCulture) }, { "render_percent", scale.Value.ToString(CultureInfo.InvariantCulture) }, { "fps_cap", fps.Value.ToString(CultureInfo.InvariantCulture) }, { "anisotropic_filtering", new[] { "0", "2", "4", "8", "16" }[aniso.SelectedIndex < 0 ? 0 : aniso.SelectedIndex] }, { "vsync", vsync.Checked ? "true" : "false" }, { "post_antialiasing", antialiasing.Checked ? "true" : "false" }, { "post_sharpen", sharpen.Value.ToString(CultureInfo.InvariantCulture) }, { "post_brightness", brightness.Value.ToString(CultureInfo.InvariantCulture) }, { "post_contrast", contrast.Value.ToString(CultureInfo.InvariantCulture) }, { "post_saturation", saturation.Value.ToString(CultureInfo.InvariantCulture) }, { "nearest_upscale", upscale.SelectedIndex == 1 ? "true" : "false" }, { "upscale_filter", Math.Max(0, upscale.SelectedIndex).ToString(CultureInfo.InvariantCulture) }, { "diagnostic_frames", diagnostic.Checked ? "true" : "false" }
                };
                foreach (var pair in values) toml = SetToml(toml, pair.Key, pair.Value);
                string ini = File.Exists(ControlsPath) ? File.ReadAllText(ControlsPath) : "";
                foreach (var pair in keys) ini = SetIni(ini, "keyboard", pair.Key, pair.Value.Text);
                ini = SetIni(ini, "controller", "deadzone", deadzone.Value.ToString(CultureInfo.InvariantCulture));
                ini = SetIni(ini, "camera", "invert_horizontal", invertX.Checked ? "1" : "0");
                ini = SetIni(ini, "camera", "invert_vertical", invertY.Checked ? "1" : "0");
                ini = SetIni(ini, "camera", "sensitivity_horizontal", sensitivityX.Value.ToString(CultureInfo.InvariantCulture));
                ini = SetIni(ini, "camera", "sensitivity_vertical", sensitivityY.Value.ToString(CultureInfo.InvariantCulture));
                ini = SetIni(ini, "controller", "vibration", vibration.Value.ToString(CultureInfo.InvariantCulture));
                // Subtracting one turns the combo index back into the stored button number, so
                // Desactivado is saved as -1.
                for (int i = 0; i < padIds.Length; i++) ini = SetIni(ini, "gamepad", padIds[i], (padButtons[i].SelectedIndex - 1).ToString(CultureInfo.InvariantCulture));
                WriteFile(SettingsPath, toml); WriteFile(ControlsPath, ini); status.Text = "Opciones guardadas.";
                if (play) {
                    if (!File.Exists(GamePath)) { MessageBox.Show(this, "No se encontró Azurik.exe. Compila el juego primero.", "Azurik", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // UseShellExecute must be false to pass EnvironmentVariables. The working
                    // directory is the game's folder, and XBE_PERF is set only when diagnostics
                    // are checked. The launcher closes right after starting the process.
                    var start = new ProcessStartInfo { FileName = GamePath, WorkingDirectory = Path.GetDirectoryName(GamePath), UseShellExecute = false }; start.EnvironmentVariables["XBE_CAPTURE_DIR"] = "captures"; if (diagnostic.Checked) start.EnvironmentVariables["XBE_PERF"] = "1"; Process.Start(start); Close();
                }
            } catch (Exception ex) { MessageBox.Show(this, "No se pudieron guardar las opciones: " + ex.Message, "Azurik", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Runs on a worker thread from PrepareGame. If Azurik.exe already exists it runs
        /// Preparar-Traduccion.bat, otherwise build.bat. /d skips cmd AutoRun commands and /c exits
        /// when the script ends. setup.log is overwritten on each run.
        /// </summary>
        int RunSetup() {
            var start = new ProcessStartInfo { FileName = "cmd.exe", Arguments = File.Exists(GamePath) ? "/d /c Preparar-Traduccion.bat" : "/d /c build.bat", WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var log = new StreamWriter(Path.Combine(root, "setup.log"), false, new UTF8Encoding(false))) using (var process = new Process { StartInfo = start }) {
                // The output and error handlers can fire on different threads, so the lock keeps
                // log lines whole, and each line is flushed so the log can be read while the
                // script runs. The parameterless WaitForExit also waits for the redirected output
                // to drain before the log is disposed.
                object gate = new object(); process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (gate) { log.WriteLine(e.Data); log.Flush(); } }; process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (gate) { log.WriteLine(e.Data); log.Flush(); } }; process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit(); return process.ExitCode;
            }
        }
    }
}
