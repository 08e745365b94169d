/*
 * Runs a WPF companion app for a serial-connected macro pad. It finds the device by opening serial
 * ports, reads lines reporting button presses and encoder turns, and turns them into injected
 * keys, media keys, wheel events, pasted text, SendKeys shortcuts or program launches. Which of
 * these happens depends on per-mode bindings in userBinds, which is loaded from and saved to a
 * JSON file, and currentMode (0 is the main menu, 1 to 6 are layers) picks the binding set. The
 * same mode and color state drives the on-screen board labels, a 30 ms glow animation and STATE
 * lines written back to the device. A named mutex and event keep a single instance, a tray icon
 * keeps it alive while hidden, and the settings buttons check a version file and download an
 * installer or firmware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace IxroNo
{
    [SupportedOSPlatform("windows")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The open device port. ConnectToMacroPadLoop replaces it on each attempt, and it is read
        /// from its DataReceived handler, which runs on a thread other than the UI thread.
        /// </summary>
        SerialPort serialPort;
        /// <summary>
        /// Active layer. In 0, the main menu, buttons 1 to 6 switch layers; 1 to 6 index userBinds,
        /// and every value indexes modeColors.
        /// </summary>
        int currentMode = 0;
        /// <summary>
        /// Set for 300 ms after a first encoder press. A second press inside that window clears it
        /// and goes to mode 0; otherwise the delayed single-press action runs.
        /// </summary>
        bool waitingForDoubleClick = false;
        /// <summary>
        /// Gates the reconnect loop, the animation, hardware updates and palette changes.
        /// HandleDeviceDisconnect clears it first, so its disconnect work runs once per connection.
        /// </summary>
        bool isConnected = false;
        WinForms.NotifyIcon trayIcon;

        /// <summary>
        /// One color per mode index 0 to 6. The constructor sets defaults, and any "Color" entries
        /// in the config replace them.
        /// </summary>
        Color[] modeColors = new Color[7];
        DispatcherTimer animTimer = new DispatcherTimer();
        /// <summary>
        /// Phase in radians, advanced by both the breathing and the dash effect. Because the two
        /// share it, switching between them continues from the current phase.
        /// </summary>
        double breathAngle = 0;
        /// <summary>
        /// Rotation in degrees for the rainbow gradient, kept below 360 by modulo.
        /// </summary>
        double rainbowHue = 0;

        /// <summary>
        /// Binding key chosen on the on-screen board: "1" to "6", "Encoder" or "EncoderTekerlek".
        /// It is used as the key into userBinds[currentMode].
        /// </summary>
        private string currentSelectedKey = "";
        /// <summary>
        /// Pending action string built by the remap controls. It only reaches userBinds when the
        /// save button is pressed.
        /// </summary>
        private string currentBindSelection = "";
        private string configFilePath = "";
        /// <summary>
        /// Maps mode number to key name to action string. The strings use the forms ExecuteAction
        /// parses, such as "Metin: ..." or "Kısayol: Ctrl + C"; a "Color" entry per mode stores
        /// that mode's color.
        /// </summary>
        private Dictionary<int, Dictionary<string, string>> userBinds = new Dictionary<int, Dictionary<string, string>>();

        /// <summary>
        /// Compared by plain string inequality with the versions read from the server.
        /// </summary>
        private string currentAppVersion = "1.0.7";
        private string currentFwVersion = "1.0.2";
        private string serverVersionUrl = "https://updates.example/lorravo/version.json";
        private string serverSetupUrl = "https://updates.example/lorravo/IxroNo_Setup.exe";
        private string serverFwUrl = "https://updates.example/lorravo/firmware.uf2";
        /// <summary>
        /// Fixed file names in the temp folder, so each download overwrites the previous one.
        /// </summary>
        private string downloadedSetupPath = Path.Combine(Path.GetTempPath(), "IxroNo_Update.exe");
        private string downloadedFwPath = Path.Combine(Path.GetTempPath(), "lorravo_firmware.uf2");

        /// <summary>
        /// Static so both handles stay referenced for the life of the process. The event is how a
        /// second launch wakes this instance.
        /// </summary>
        private static System.Threading.Mutex? singleInstanceMutex;
        private static System.Threading.EventWaitHandle? showInstanceEvent;

        /// <summary>
        /// Win32 input injection: keybd_event and mouse_event deliver key and wheel events to
        /// whichever window has focus.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);
        [DllImport("user32.dll")]
        public static extern void mouse_event(uint dwFlags, int dx, int dy, int dwData, int dwExtraInfo);
        /// <summary>
        /// With map type 0, MapVirtualKey turns a virtual-key code into a scan code; SendMediaKey
        /// uses this.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, uint uMapType);

        /// <summary>
        /// For a wheel event, dwData carries the signed wheel amount; this code uses 120 or -120
        /// per encoder step.
        /// </summary>
        private const int MOUSEEVENTF_WHEEL = 0x0800;
        /// <summary>
        /// Flags for keybd_event: the extended-key flag is used for media keys, and the key-up flag
        /// releases a key pressed earlier.
        /// </summary>
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        /// <summary>
        /// Maps action names, including arrow symbols and aliases such as "Esc" and "Escape", to
        /// virtual-key codes. When an action matches a name here, ExecuteAction taps that code
        /// once.
        /// </summary>
        private Dictionary<string, byte> virtualKeys = new Dictionary<string, byte>
        {
            { "Enter", 0x0D }, { "Escape", 0x1B }, { "Esc", 0x1B }, { "Space", 0x20 },
            { "Tab", 0x09 }, { "Backspace", 0x08 }, { "Back", 0x08 }, { "↑", 0x26 },
            { "↓", 0x28 }, { "←", 0x25 }, { "→", 0x27 }, { "Caps", 0x14 }, { "Shift", 0x10 },
            { "Ctrl", 0x11 }, { "Win", 0x5B }, { "Alt", 0x12 }, { "Ins", 0x2D }, { "Del", 0x2E },
            { "Home", 0x24 }, { "End", 0x23 }, { "PgUp", 0x21 }, { "PgDn", 0x22 }, { "PrtSc", 0x2C },
            { "ScrLk", 0x91 }, { "Pause", 0x13 }, { "F1", 0x70 }, { "F2", 0x71 }, { "F3", 0x72 },
            { "F4", 0x73 }, { "F5", 0x74 }, { "F6", 0x75 }, { "F7", 0x76 }, { "F8", 0x77 }, { "F9", 0x78 },
            { "F10", 0x79 }, { "F11", 0x7A }, { "F12", 0x7B }, { "Num0", 0x60 }, { "Num1", 0x61 },
            { "Num2", 0x62 }, { "Num3", 0x63 }, { "Num4", 0x64 }, { "Num5", 0x65 }, { "Num6", 0x66 },
            { "Num7", 0x67 }, { "Num8", 0x68 }, { "Num9", 0x69 }, { "Num.", 0x6E }, { "Num/", 0x6F },
            { "Num*", 0x6A }, { "Num-", 0x6D }, { "Num+", 0x6B }
        };

        /// <summary>
        /// Maps media action names to virtual-key codes sent through SendMediaKey.
        /// HandleEncoderRotation uses the codes of "Sesi Arttır" and "Sesi Azalt" directly.
        /// </summary>
        private Dictionary<string, byte> mediaKeys = new Dictionary<string, byte>
        {
            { "Sesi Arttır", 0xAF }, { "Sesi Azalt", 0xAE }, { "Sesi Kapat", 0xAD }, { "Oynat/Duraklat", 0xB3 },
            { "Sonraki Parça", 0xB0 }, { "Önceki Parça", 0xB1 }, { "Geri Git", 0xA6 }, { "İleri Git", 0xA7 },
            { "Yenile", 0xA8 }, { "Durdur", 0xA9 }, { "Arama", 0xAA }, { "Favoriler", 0xAB }, { "Ana Sayfa", 0xAC }
        };

        /// <summary>
        /// Order matters in this constructor. The single-instance check runs before anything is
        /// built, and the config path is set before LoadConfig. Default colors are set before
        /// LoadConfig can override them, and the connect loop and ChangeMode(0) start last, once
        /// controls and bindings exist.
        /// </summary>
        public MainWindow()
        {
            bool createdNew;
            // The mutex is requested as initially owned; createdNew is false when another process
            // already holds the name.
            singleInstanceMutex = new System.Threading.Mutex(true, "IxroNo_App_Mutex", out createdNew);

            // A second instance signals the first through the named event and shuts itself down.
            // If the event cannot be opened, the error is swallowed and the shutdown still
            // happens.
            if (!createdNew)
            {
                try
                {
                    System.Threading.EventWaitHandle existingEvent = System.Threading.EventWaitHandle.OpenExisting("IxroNo_App_ShowEvent");
                    existingEvent.Set();
                }
                catch { }
                System.Windows.Application.Current.Shutdown();
                return;
            }

            // Auto-reset event, so each Set from another launch releases one WaitOne and the event
            // resets by itself.
            showInstanceEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "IxroNo_App_ShowEvent");
            // Background loop that blocks on the event forever. The wait runs on a pool thread, so
            // the window work is marshalled to the UI thread with Dispatcher.Invoke.
            Task.Run(async () =>
            {
                while (true)
                {
                    showInstanceEvent.WaitOne();
                    Dispatcher.Invoke(() =>
                    {
                        this.ShowInTaskbar = true;
                        this.Show();
                        if (this.WindowState == WindowState.Minimized)
                        {
                            this.WindowState = WindowState.Normal;
                        }
                        this.Activate();
                        // Setting Topmost to true and then back to false raises the window without
                        // leaving it always on top.
                        this.Topmost = true;
                        this.Topmost = false;
                    });
                }
            });

            // The config lives in a per-user folder under ApplicationData, which is created on
            // first run.
            string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxroNo");
            if (!Directory.Exists(appDataFolder)) Directory.CreateDirectory(appDataFolder);
            configFilePath = Path.Combine(appDataFolder, "LorravoBinds.json");

            InitializeComponent();
            SetupSystemTray();

            if (TxtAppVersion != null) TxtAppVersion.Text = "Sürüm: v" + currentAppVersion;
            if (TxtFwVersion != null) TxtFwVersion.Text = "Sürüm: v" + currentFwVersion;

            // The seven defaults are all different, which fits the rule UpdatePaletteLocks
            // enforces: a color belongs to one mode only.
            modeColors[0] = (Color)ColorConverter.ConvertFromString("#00ffff");
            modeColors[1] = (Color)ColorConverter.ConvertFromString("#ff0000");
            modeColors[2] = (Color)ColorConverter.ConvertFromString("#00ff00");
            modeColors[3] = (Color)ColorConverter.ConvertFromString("#0000ff");
            modeColors[4] = (Color)ColorConverter.ConvertFromString("#ffd700");
            modeColors[5] = (Color)ColorConverter.ConvertFromString("#8a2be2");
            modeColors[6] = (Color)ColorConverter.ConvertFromString("#ff1493");

            // Fills userBinds either from disk or with defaults. Later code indexes
            // userBinds[m][key] directly, so this must run before any label update or ChangeMode.
            LoadConfig();

            // With /startup the window is created minimized, off the taskbar and fully
            // transparent. Once loaded it is hidden and its opacity restored, so a later Show
            // displays it normally.
            if (Environment.GetCommandLineArgs().Contains("/startup"))
            {
                this.WindowState = WindowState.Minimized;
                this.ShowInTaskbar = false;
                this.Opacity = 0;
                this.Loaded += (s, e) => { this.Hide(); this.Opacity = 1; };
            }

            // A 30 ms interval drives AnimTimer_Tick at roughly 33 frames per second.
            animTimer.Interval = TimeSpan.FromMilliseconds(30);
            animTimer.Tick += AnimTimer_Tick;
            animTimer.Start();

            // The connect loop runs on the thread pool. ChangeMode(0) then sets the labels; its
            // device update returns early while nothing is connected.
            Task.Run(() => ConnectToMacroPadLoop());
            ChangeMode(0);
        }

        /// <summary>
        /// On success the file's dictionary replaces userBinds as it is, and only its "Color"
        /// entries are applied to modeColors. A missing file, a read or JSON error, or a null
        /// result falls through to the defaults below.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(configFilePath))
                {
                    string json = File.ReadAllText(configFilePath);
                    var loadedBinds = JsonSerializer.Deserialize<Dictionary<int, Dictionary<string, string>>>(json);
                    if (loadedBinds != null)
                    {
                        userBinds = loadedBinds;
                        for (int m = 0; m <= 6; m++)
                        {
                            // Each mode's color string is parsed on its own, so an unparsable
                            // value leaves only that mode on its default.
                            if (userBinds.ContainsKey(m) && userBinds[m].ContainsKey("Color"))
                            {
                                try { modeColors[m] = (Color)ColorConverter.ConvertFromString(userBinds[m]["Color"]); } catch { }
                            }
                        }
                        return;
                    }
                }
            }
            catch { }

            // Defaults for every mode 0 to 6. Buttons "1" to "6" get "Atama Yok", which
            // ExecuteAction treats as no action; the encoder press gets "Sesi Kapat" and the wheel
            // gets the volume action HandleEncoderRotation matches.
            for (int m = 0; m <= 6; m++)
            {
                if (!userBinds.ContainsKey(m)) userBinds[m] = new Dictionary<string, string>();
                userBinds[m]["1"] = "Atama Yok";
                userBinds[m]["2"] = "Atama Yok";
                userBinds[m]["3"] = "Atama Yok";
                userBinds[m]["4"] = "Atama Yok";
                userBinds[m]["5"] = "Atama Yok";
                userBinds[m]["6"] = "Atama Yok";
                userBinds[m]["Encoder"] = "Sesi Kapat";
                userBinds[m]["EncoderTekerlek"] = "Ses Kontrolü (Volume)";
            }
        }

        /// <summary>
        /// Writes the whole userBinds map, color entries included, as indented JSON over the old
        /// file. It returns false instead of throwing, so callers can show an error toast.
        /// </summary>
        private bool SaveConfig()
        {
            try
            {
                string json = JsonSerializer.Serialize(userBinds, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configFilePath, json);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The tray icon uses the executable's own icon and falls back to a system icon if
        /// extraction fails. Double-click or the first menu item restores the window; the second
        /// item disposes the icon before shutting the app down.
        /// </summary>
        private void SetupSystemTray()
        {
            trayIcon = new WinForms.NotifyIcon();
            try { trayIcon.Icon = Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location); } catch { trayIcon.Icon = Drawing.SystemIcons.Information; }
            trayIcon.Visible = true;
            trayIcon.Text = "IxroNo";
            trayIcon.DoubleClick += (s, e) => { this.ShowInTaskbar = true; this.Show(); this.WindowState = WindowState.Normal; this.Activate(); };

            WinForms.ContextMenuStrip contextMenu = new WinForms.ContextMenuStrip();
            contextMenu.Items.Add("Arayüzü Aç", null, (s, e) => { this.ShowInTaskbar = true; this.Show(); this.WindowState = WindowState.Normal; this.Activate(); });
            contextMenu.Items.Add("Çıkış Yap", null, (s, e) => {
                trayIcon?.Dispose();
                System.Windows.Application.Current.Shutdown();
            });
            trayIcon.ContextMenuStrip = contextMenu;
        }

        /// <summary>
        /// Closing only hides the window. The process keeps running behind the tray icon, and
        /// exiting is offered from the tray menu.
        /// </summary>
        private void BtnCloseApp_Click(object sender, RoutedEventArgs e) { this.Hide(); }
        private void BtnMinimizeApp_Click(object sender, RoutedEventArgs e) { this.WindowState = WindowState.Minimized; }
        private void BtnMaximizeApp_Click(object sender, RoutedEventArgs e) { this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
        /// <summary>
        /// Lets the window be dragged by any left-button press that reaches this handler.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) this.DragMove(); }

        private void OpenRightPanel()
        {
            // A width of 0 counts as closed, so the open animation only starts from the fully
            // closed state.
            if (RightPanelBorder.Width == 0)
            {
                Storyboard sb = (Storyboard)this.FindResource("OpenRightPanel");
                sb.Begin();
            }
        }

        private void CloseRightPanel_Click(object sender, RoutedEventArgs e)
        {
            Storyboard sb = (Storyboard)this.FindResource("CloseRightPanel");
            sb.Begin();
            // All three section buttons are enabled again because no side section is open.
            BtnKeyRemap.IsEnabled = true; BtnLighting.IsEnabled = true; BtnSettings.IsEnabled = true;
        }

        private void BtnKeyRemap_Click(object sender, RoutedEventArgs e)
        {
            // Each section button disables itself to mark it as active and enables the other two.
            // This one shows the board and the remap controls.
            BtnKeyRemap.IsEnabled = false; BtnLighting.IsEnabled = true; BtnSettings.IsEnabled = true;
            PcbContainer.Visibility = Visibility.Visible; SettingsFullScreenPanel.Visibility = Visibility.Hidden;
            RemapSettingsArea.Visibility = Visibility.Visible; LightingPanel.Visibility = Visibility.Hidden;
            OpenRightPanel();
        }

        private void BtnLighting_Click(object sender, RoutedEventArgs e)
        {
            BtnKeyRemap.IsEnabled = true; BtnLighting.IsEnabled = false; BtnSettings.IsEnabled = true;
            PcbContainer.Visibility = Visibility.Visible; SettingsFullScreenPanel.Visibility = Visibility.Hidden;
            RemapSettingsArea.Visibility = Visibility.Hidden; LightingPanel.Visibility = Visibility.Visible;
            // Palette locks are refreshed on entering lighting, so colors owned by other modes
            // show as disabled.
            UpdatePaletteLocks();
            OpenRightPanel();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            BtnKeyRemap.IsEnabled = true; BtnLighting.IsEnabled = true; BtnSettings.IsEnabled = false;
            // Settings replace the board with a full-screen panel and close the side panel.
            PcbContainer.Visibility = Visibility.Hidden; SettingsFullScreenPanel.Visibility = Visibility.Visible;
            Storyboard sb = (Storyboard)this.FindResource("CloseRightPanel");
            sb.Begin();
        }

        private void ShowToast(string message)
        {
            TxtToastMessage.Text = message;
            // Builds a new storyboard on each call: a 200 ms fade-in to full opacity, then a 400
            // ms fade-out that starts 1.5 s after begin. The message is visible for about 1.9 s in
            // all.
            Storyboard toastSb = new Storyboard();
            DoubleAnimation fadeIn = new DoubleAnimation(1, TimeSpan.FromMilliseconds(200));
            DoubleAnimation fadeOut = new DoubleAnimation { To = 0, Duration = TimeSpan.FromMilliseconds(400), BeginTime = TimeSpan.FromSeconds(1.5) };
            
            Storyboard.SetTarget(fadeIn, ToastNotification);
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath("Opacity"));
            Storyboard.SetTarget(fadeOut, ToastNotification);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath("Opacity"));
            
            toastSb.Children.Add(fadeIn);
            toastSb.Children.Add(fadeOut);
            toastSb.Begin();
        }

        private void PcbBtn_Click(object sender, MouseButtonEventArgs e)
        {
            string btnName = ((FrameworkElement)sender).Name;
            // Maps the clicked element's name to a binding key. For example, "PcbBtn3" becomes
            // "3", "PcbEncoderWheel" becomes "EncoderTekerlek" and "PcbEncoder" becomes "Encoder".
            // The wheel replacement runs before the encoder one so the longer name is not cut to
            // "EncoderWheel".
            currentSelectedKey = btnName.Replace("PcbBtn", "").Replace("PcbEncoderWheel", "EncoderTekerlek").Replace("PcbEncoder", "Encoder");

            // In mode 0, clicking a numbered button acts like the device: it switches to that
            // mode, and the code below then sees the new currentMode and shows its binding.
            if (currentSelectedKey != "Encoder" && currentSelectedKey != "EncoderTekerlek" && currentMode == 0)
            {
                if (int.TryParse(currentSelectedKey, out int parsedMode)) ChangeMode(parsedMode);
            }

            // Still being in mode 0 here means no layer is active, so binding is refused and
            // saving is disabled.
            if (currentMode == 0)
            {
                if (TxtSelectedKeyName != null) TxtSelectedKeyName.Text = "Seçilen: " + currentSelectedKey;
                if (TxtCurrentBindAction != null) TxtCurrentBindAction.Text = "Ana Menü'de Atama Yapılamaz";
                if (TxtMode0Warning != null) TxtMode0Warning.Visibility = Visibility.Visible;
                if (BtnSaveGlobal != null) BtnSaveGlobal.IsEnabled = false;
            }
            else
            {
                // Indexes the selected key directly, as LoadConfig's defaults provide all eight
                // key names per mode. The saved action is copied into currentBindSelection, so
                // saving without changes keeps it.
                string currentAction = userBinds[currentMode][currentSelectedKey];
                if (TxtSelectedKeyName != null) TxtSelectedKeyName.Text = "Seçilen Tuş: " + currentSelectedKey;
                if (TxtCurrentBindAction != null) TxtCurrentBindAction.Text = "Kayıtlı İşlev: " + currentAction;
                currentBindSelection = currentAction;
                
                if (TxtMode0Warning != null) TxtMode0Warning.Visibility = Visibility.Collapsed;
                if (BtnSaveGlobal != null) BtnSaveGlobal.IsEnabled = true;
            }

            // The wheel only gets the wheel action grid. Every other key hides that grid, resets
            // to the system tab and lets RemapTab_Changed pick the visible grid.
            if (currentSelectedKey == "EncoderTekerlek")
            {
                if (RemapTabsContainer != null) RemapTabsContainer.Visibility = Visibility.Collapsed;
                if (GridSystem != null) GridSystem.Visibility = Visibility.Collapsed;
                if (GridKeyboard != null) GridKeyboard.Visibility = Visibility.Collapsed;
                if (GridSpecial != null) GridSpecial.Visibility = Visibility.Collapsed;
                if (GridShortcuts != null) GridShortcuts.Visibility = Visibility.Collapsed;
                if (GridWheel != null) GridWheel.Visibility = Visibility.Visible;
            }
            else
            {
                if (RemapTabsContainer != null) RemapTabsContainer.Visibility = Visibility.Visible;
                if (GridWheel != null) GridWheel.Visibility = Visibility.Collapsed;
                if (TabSystem != null) TabSystem.IsChecked = true;
                // Called with null arguments because the handler reads neither sender nor e.
                RemapTab_Changed(null!, null!);
            }
            // Reuses the remap button handler to switch the side panel to remapping and open it.
            BtnKeyRemap_Click(null!, null!);
        }

        private void RemapTab_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores calls before load and for the wheel, whose grid PcbBtn_Click manages.
            // Otherwise it hides all grids and shows only the one for the checked tab.
            if (!this.IsLoaded) return;
            if (currentSelectedKey == "EncoderTekerlek") return;

            if (GridSystem != null) GridSystem.Visibility = Visibility.Collapsed;
            if (GridKeyboard != null) GridKeyboard.Visibility = Visibility.Collapsed;
            if (GridSpecial != null) GridSpecial.Visibility = Visibility.Collapsed;
            if (GridShortcuts != null) GridShortcuts.Visibility = Visibility.Collapsed;
            if (GridWheel != null) GridWheel.Visibility = Visibility.Collapsed;

            if (TabSystem?.IsChecked == true) GridSystem.Visibility = Visibility.Visible;
            else if (TabKeyboard?.IsChecked == true) GridKeyboard.Visibility = Visibility.Visible;
            else if (TabSpecial?.IsChecked == true) GridSpecial.Visibility = Visibility.Visible;
            else if (TabShortcuts?.IsChecked == true) GridShortcuts.Visibility = Visibility.Visible;
        }

        private void BindOption_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded) return;
            // Any bind radio button's content text becomes the pending action. That text must
            // therefore match names ExecuteAction recognises, such as keys of virtualKeys or
            // mediaKeys, or a built-in case.
            RadioButton? rb = sender as RadioButton;
            if (rb != null)
            {
                currentBindSelection = rb.Content.ToString() ?? "";
                if (TxtCurrentBindAction != null) TxtCurrentBindAction.Text = "İşlev: " + currentBindSelection;
            }
        }

        private void TxtMacroText_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!this.IsLoaded) return;
            // Text macros are stored with the "Metin: " prefix, which ExecuteAction strips before
            // pasting.
            currentBindSelection = "Metin: " + TxtMacroText.Text;
            if (TxtCurrentBindAction != null) TxtCurrentBindAction.Text = "İşlev: " + currentBindSelection;
        }

        private void BtnBrowseApp_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Çalıştırılabilir Dosyalar (*.exe)|*.exe|Tüm Dosyalar (*.*)|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                if (TxtAppPath != null) TxtAppPath.Text = openFileDialog.FileName;
                // The chosen program is stored as "Uygulama: " plus its full path, and later
                // started through the shell.
                currentBindSelection = "Uygulama: " + openFileDialog.FileName;
                if (TxtCurrentBindAction != null) TxtCurrentBindAction.Text = "İşlev: " + currentBindSelection;
            }
        }

        private void TxtShortcut_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Records a shortcut instead of typing into the box. Every key is marked handled, Back
            // or Delete clears the binding, and a lone modifier press is ignored until a
            // non-modifier key arrives.
            e.Handled = true;
            TextBox? txtBox = sender as TextBox;
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                if (txtBox != null) txtBox.Text = "Kısayol Tuşuna Basın...";
                currentBindSelection = "Atama Yok";
                if (TxtCurrentBindAction != null) TxtCurrentBindAction.Text = "İşlev: " + currentBindSelection;
                return;
            }

            // Alt combinations arrive as Key.System, with the real key in SystemKey.
            Key actualKey = (e.Key == Key.System) ? e.SystemKey : e.Key;
            if (actualKey == Key.LeftShift || actualKey == Key.RightShift || actualKey == Key.LeftCtrl || actualKey == Key.RightCtrl || actualKey == Key.LeftAlt || actualKey == Key.RightAlt || actualKey == Key.LWin || actualKey == Key.RWin) return;

            // Builds the text in a fixed Ctrl, Shift, Alt order from the held modifiers, then adds
            // the key name. Ctrl+Shift+S gives "Ctrl + Shift + S", and the digit 5 gives "D5",
            // which ExecuteAction turns back into "5".
            string shortcutStr = "";
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) shortcutStr += "Ctrl + ";
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) shortcutStr += "Shift + ";
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) shortcutStr += "Alt + ";
            shortcutStr += actualKey.ToString();

            if (txtBox != null) txtBox.Text = shortcutStr;
            currentBindSelection = "Kısayol: " + shortcutStr;
            if (TxtCurrentBindAction != null) TxtCurrentBindAction.Text = "İşlev: " + currentBindSelection;
        }

        private void BtnSaveRemap_Click(object sender, RoutedEventArgs e)
        {
            // Mode 0 or an empty selection is rejected before anything is written.
            if (currentMode == 0 || string.IsNullOrEmpty(currentSelectedKey)) { ShowToast("Hata: Katman seçin!"); return; }
            // Stores the pending selection for the selected key of the current mode, then saves
            // the file and refreshes the board labels.
            userBinds[currentMode][currentSelectedKey] = currentBindSelection;
            bool saved = SaveConfig(); UpdatePcbLabels(); ShowToast(saved ? "Atama Başarıyla Kaydedildi!" : "Hata: Ayarlar kaydedilemedi!");
        }

        private void BtnClearBind_Click(object sender, RoutedEventArgs e)
        {
            if (currentMode == 0 || string.IsNullOrEmpty(currentSelectedKey)) { ShowToast("Hata: Katman seçin!"); return; }
            // Resets the key in userBinds and also in the pending selection, so a following save
            // does not bring the old action back.
            userBinds[currentMode][currentSelectedKey] = "Atama Yok";
            currentBindSelection = "Atama Yok";
            if (TxtSelectedKeyName != null) TxtSelectedKeyName.Text = "Seçilen Tuş: " + currentSelectedKey;
            if (TxtCurrentBindAction != null) TxtCurrentBindAction.Text = "Kayıtlı İşlev: Atama Yok";
            bool saved = SaveConfig(); UpdatePcbLabels(); ShowToast(saved ? "Tuş Başarıyla Sıfırlandı!" : "Hata: Ayarlar kaydedilemedi!");
        }

        private void SerialPort_DataReceived(object? sender, SerialDataReceivedEventArgs? e)
        {
            // Runs on the serial port's event thread. ReadLine blocks until a newline-terminated
            // line arrives, and the line is handled on the UI thread.
            if (serialPort == null || !serialPort.IsOpen) return;
            try
            {
                string data = serialPort.ReadLine().Trim();
                Dispatcher.Invoke(() =>
                {
                    // "BTN_DOWN:<id>" passes the uppercased, trimmed id to HandleButton; for
                    // example, "btn_down: 3" becomes "3". Lines containing ENC:CW or ENC_R are
                    // right steps, and lines containing ENC:CCW or ENC_L are left steps.
                    string upperData = data.ToUpper();
                    if (upperData.StartsWith("BTN_DOWN:")) HandleButton(upperData.Split(':')[1].Trim());
                    else if (upperData.Contains("ENC:CW") || upperData.Contains("ENC_R")) HandleEncoderRotation("ENC_R");
                    else if (upperData.Contains("ENC:CCW") || upperData.Contains("ENC_L")) HandleEncoderRotation("ENC_L");
                });
            }
            catch (Exception)
            {
                // Any read error, including a closed or unplugged port, is treated as a
                // disconnect.
                HandleDeviceDisconnect();
            }
        }

        private void HandleDeviceDisconnect()
        {
            // Runs once per connection because isConnected is cleared first. It then closes the
            // port, shows the searching status with a red dot and restarts the connect loop.
            if (!isConnected) return;
            isConnected = false;
            try { if (serialPort != null && serialPort.IsOpen) serialPort.Close(); } catch { }
            Dispatcher.Invoke(() =>
            {
                ModeLabel.Text = "BAĞLANTI KESİLDİ, CİHAZ ARANIYOR...";
                StatusDot.Fill = new SolidColorBrush(Colors.Red);
            });
            Task.Run(() => ConnectToMacroPadLoop());
        }

        private async void HandleButton(string id)
        {
            // Id "7" or "ENC" is the encoder press. A second press within 300 ms goes to mode 0;
            // otherwise, after the delay, the current mode's "Encoder" binding runs, or "Sesi
            // Kapat" in mode 0. The flag is the only state the two presses share, since each press
            // is a separate call awaiting its own delay.
            if (id == "7" || id == "ENC") {
                if (waitingForDoubleClick) { waitingForDoubleClick = false; ChangeMode(0); }
                else {
                    waitingForDoubleClick = true; await Task.Delay(300);
                    if (waitingForDoubleClick) {
                        waitingForDoubleClick = false;
                        if (currentMode != 0) ExecuteAction(userBinds[currentMode]["Encoder"]);
                        else ExecuteAction("Sesi Kapat");
                    }
                }
                return;
            }
            // In mode 0, buttons 1 to 6 only select the layer. In other modes, an id with no
            // binding is ignored.
            if (currentMode == 0) {
                if (id == "1") ChangeMode(1); else if (id == "2") ChangeMode(2);
                else if (id == "3") ChangeMode(3); else if (id == "4") ChangeMode(4);
                else if (id == "5") ChangeMode(5); else if (id == "6") ChangeMode(6);
                return;
            }
            if (userBinds[currentMode].ContainsKey(id)) ExecuteAction(userBinds[currentMode][id]);
        }

        private void SendMediaKey(byte keyCode)
        {
            // Sends a press and a release with the extended-key flag, using the scan code
            // MapVirtualKey derives from the virtual-key code.
            byte scanCode = (byte)MapVirtualKey(keyCode, 0);
            keybd_event(keyCode, scanCode, KEYEVENTF_EXTENDEDKEY, 0);
            keybd_event(keyCode, scanCode, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, 0);
        }

        private void HandleEncoderRotation(string direction)
        {
            // In mode 0 the wheel always controls volume, with right mapped to the "Sesi Arttır"
            // code and left to "Sesi Azalt".
            if (currentMode == 0)
            {
                if (direction == "ENC_R") SendMediaKey(0xAF);
                else if (direction == "ENC_L") SendMediaKey(0xAE);
                return;
            }

            // Other modes look up the "EncoderTekerlek" action: volume keys, one 120-unit wheel
            // notch up or down, or the same notch with Ctrl held. Ctrl is 0x11, as in virtualKeys,
            // and any other action does nothing.
            string action = userBinds[currentMode]["EncoderTekerlek"];
            bool isRight = direction == "ENC_R";

            if (action == "Ses Kontrolü (Volume)") { if (isRight) SendMediaKey(0xAF); else SendMediaKey(0xAE); }
            else if (action == "Sayfa Kaydırma (Scroll)") { if (isRight) mouse_event(MOUSEEVENTF_WHEEL, 0, 0, 120, 0); else mouse_event(MOUSEEVENTF_WHEEL, 0, 0, -120, 0); }
            else if (action == "Yakınlaştırma (Zoom)")
            {
                keybd_event(0x11, 0, 0, 0);
                if (isRight) mouse_event(MOUSEEVENTF_WHEEL, 0, 0, 120, 0); else mouse_event(MOUSEEVENTF_WHEEL, 0, 0, -120, 0);
                keybd_event(0x11, 0, KEYEVENTF_KEYUP, 0);
            }
        }

        private async void ExecuteAction(string action)
        {
            // Decodes the action by prefix, then by lookup, in this order: "Metin: " text,
            // "Kısayol: " shortcut, "Uygulama: " program path, mediaKeys, virtualKeys, a single
            // letter or digit, then named built-ins. An empty action or "Atama Yok" does nothing,
            // and every error is swallowed by the outer catch.
            if (action == "Atama Yok" || string.IsNullOrEmpty(action)) return;

            try
            {
                // Text is typed by pasting. The current clipboard text is saved, the macro is
                // placed on the clipboard, Ctrl+V is sent, and 150 ms later the saved text is
                // restored or the clipboard cleared.
                if (action.StartsWith("Metin: "))
                {
                    // 7 is the length of "Metin: ".
                    string textToSend = action.Substring(7);
                    string backup = "";
                    bool hasBackup = false;
                    
                    Dispatcher.Invoke(() => {
                        if (System.Windows.Clipboard.ContainsText()) {
                            backup = System.Windows.Clipboard.GetText();
                            hasBackup = true;
                        }
                        System.Windows.Clipboard.SetDataObject(textToSend, true);
                    });
                    
                    // The 20 ms pause separates setting the clipboard from sending Ctrl (0x11)
                    // plus V (0x56).
                    await Task.Delay(20);
                    keybd_event(0x11, 0, 0, 0); 
                    keybd_event(0x56, 0, 0, 0); 
                    keybd_event(0x56, 0, KEYEVENTF_KEYUP, 0); 
                    keybd_event(0x11, 0, KEYEVENTF_KEYUP, 0);

                    // The restore runs later from a pool thread and marshals back to the UI
                    // thread, because the WPF clipboard needs an STA thread. The delay keeps the
                    // macro on the clipboard while the target reads it.
                    Task.Run(async () => {
                        await Task.Delay(150);
                        Dispatcher.Invoke(() => {
                            if (hasBackup) System.Windows.Clipboard.SetDataObject(backup, true);
                            else System.Windows.Clipboard.Clear();
                        });
                    });
                    return;
                }

                if (action.StartsWith("Kısayol: "))
                {
                    // 9 is the length of "Kısayol: ". The recorded text becomes a SendKeys string:
                    // ^, + and % stand for Ctrl, Shift and Alt, followed by the key after the last
                    // plus sign.
                    string shortcut = action.Substring(9);
                    string sendKeysString = "";
                    if (shortcut.Contains("Ctrl")) sendKeysString += "^";
                    if (shortcut.Contains("Shift")) sendKeysString += "+";
                    if (shortcut.Contains("Alt")) sendKeysString += "%";
                    string mainKey = shortcut.Split('+').Last().Trim();
                    // "D5" becomes "5" and "Return" becomes "Enter". A single character is sent
                    // lowercase, and longer names go in braces, uppercased. So "Ctrl + Shift + S"
                    // gives "^+s" and "Alt + F4" gives "%{F4}".
                    if (mainKey.Length == 2 && mainKey[0] == 'D' && char.IsDigit(mainKey[1])) mainKey = mainKey.Substring(1);
                    if (mainKey == "Return") mainKey = "Enter";
                    if (mainKey.Length == 1) sendKeysString += mainKey.ToLowerInvariant();
                    else sendKeysString += "{" + mainKey.ToUpperInvariant() + "}";
                    WinForms.SendKeys.SendWait(sendKeysString);
                    return;
                }
                // 10 is the length of "Uygulama: ". Shell execute lets the stored path be any file
                // the shell can open, not only an executable.
                if (action.StartsWith("Uygulama: ")) { Process.Start(new ProcessStartInfo(action.Substring(10)) { UseShellExecute = true }); return; }
                if (mediaKeys.ContainsKey(action)) { SendMediaKey(mediaKeys[action]); return; }
                if (virtualKeys.ContainsKey(action))
                {
                    byte code = virtualKeys[action]; keybd_event(code, 0, 0, 0); keybd_event(code, 0, KEYEVENTF_KEYUP, 0); return;
                }
                // A single character is tapped as its own virtual-key code; for digits and A to Z
                // this equals the uppercase character code, so "a" becomes 0x41. Any other single
                // character is ignored.
                if (action.Length == 1)
                {
                    byte charCode = (byte)action.ToUpper()[0];
                    if ((charCode >= 0x30 && charCode <= 0x39) || (charCode >= 0x41 && charCode <= 0x5A)) { keybd_event(charCode, 0, 0, 0); keybd_event(charCode, 0, KEYEVENTF_KEYUP, 0); }
                    return;
                }
                switch (action)
                {
                    case "Hesap Makinesi": Process.Start("calc.exe"); break;
                    case "Dosya Gezgini": Process.Start("explorer.exe"); break;
                    case "Görev Yöneticisi":
                        // A 32-bit process on 64-bit Windows reaches the 64-bit Task Manager
                        // through the sysnative alias, which bypasses file system redirection.
                        string taskMgrPath = "taskmgr.exe";
                        if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                            taskMgrPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "sysnative", "taskmgr.exe");
                        Process.Start(new ProcessStartInfo(taskMgrPath) { UseShellExecute = true });
                        break;
                    // Holds Win (0x5B, as in virtualKeys), taps D (0x44) and then releases Win.
                    case "Masaüstünü Göster": keybd_event(0x5B, 0, 0, 0); keybd_event(0x44, 0, 0, 0); keybd_event(0x44, 0, KEYEVENTF_KEYUP, 0); keybd_event(0x5B, 0, KEYEVENTF_KEYUP, 0); break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Once loaded, each change to an effect or the speed resends the lighting state.
        /// </summary>
        private void Effect_Changed(object sender, RoutedEventArgs e) { if (this.IsLoaded) UpdateHardware(); }
        private void SldSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) { if (this.IsLoaded) UpdateHardware(); }

        private void ColorSwatch_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored while disconnected, so the color only changes with a device attached.
            if (!this.IsLoaded || !isConnected) return;
            RadioButton rb = (RadioButton)sender;
            if (rb.Background is SolidColorBrush brush)
            {
                // The swatch's brush color becomes the current mode's color. It is stored as a
                // "Color" entry in WPF's #AARRGGBB text form, saved, sent to the device, and the
                // locks are refreshed.
                modeColors[currentMode] = brush.Color;
                if (!userBinds.ContainsKey(currentMode)) userBinds[currentMode] = new Dictionary<string, string>();
                userBinds[currentMode]["Color"] = brush.Color.ToString();
                SaveConfig(); UpdateHardware(); UpdatePaletteLocks();
            }
        }

        private void UpdatePaletteLocks()
        {
            // Disables every swatch whose color belongs to another mode, so two modes cannot share
            // a color, and checks the swatch matching the current mode. Colors compare exactly,
            // alpha included.
            if (ColorPalettePanel == null || !this.IsLoaded) return;
            foreach (var child in ColorPalettePanel.Children)
            {
                if (child is RadioButton rb && rb.Background is SolidColorBrush brush)
                {
                    bool isUsedElsewhere = false;
                    for (int m = 0; m <= 6; m++) { if (m != currentMode && modeColors[m] == brush.Color) { isUsedElsewhere = true; break; } }
                    rb.IsEnabled = !isUsedElsewhere;
                    if (brush.Color == modeColors[currentMode]) rb.IsChecked = true;
                }
            }
        }

        private void UpdateHardware()
        {
            // Builds "STATE:effect,r,g,b,speed". Effect is 1 to 3 for the three effect buttons and
            // 0 otherwise, speed is the slider value truncated to an int, and each channel is
            // scaled by the brightness slider divided by 10.
            if (!isConnected) return;
            int effect = 0;
            if (RbEffectNefes?.IsChecked == true) effect = 1; else if (RbEffectGokkusagi?.IsChecked == true) effect = 2; else if (RbEffectKarasimsek?.IsChecked == true) effect = 3;

            int speed = (int)(SldSpeed?.Value ?? 6);
            double brightness = (SldBrightness?.Value ?? 10) / 10.0;
            Color selectedColor = modeColors[currentMode];

            // Casting to byte truncates: #ff0000 at brightness 5 and speed 6 gives
            // "STATE:0,127,0,0,6", since 255 × 0.5 = 127.5.
            byte r = (byte)(selectedColor.R * brightness);
            byte g = (byte)(selectedColor.G * brightness);
            byte b = (byte)(selectedColor.B * brightness);

            string payload = $"STATE:{effect},{r},{g},{b},{speed}";
            SendStateToDevice(payload);
        }

        private async void SendStateToDevice(string payload)
        {
            // Writes the line, waits 400 ms and writes it again if the port is still open. Any
            // write failure is treated as a disconnect.
            if (serialPort == null || !serialPort.IsOpen) return;
            try { serialPort.WriteLine(payload); } catch { HandleDeviceDisconnect(); return; }
            await Task.Delay(400);
            try { if (serialPort.IsOpen) serialPort.WriteLine(payload); } catch { HandleDeviceDisconnect(); }
        }

        private void AnimTimer_Tick(object? sender, EventArgs e)
        {
            // Mirrors the device lighting on screen on each tick, and only while connected. Every
            // glow shape gets the brightness-scaled mode color, while the outline rectangle
            // animates per effect.
            if (!isConnected) return;
            
            int effect = 0;
            if (RbEffectNefes?.IsChecked == true) effect = 1; 
            else if (RbEffectGokkusagi?.IsChecked == true) effect = 2; 
            else if (RbEffectKarasimsek?.IsChecked == true) effect = 3;
            
            // The speed slider divided by 5 scales every step, so the default of 6 gives 1.2.
            double angleSpeed = (SldSpeed?.Value ?? 6) / 5.0;
            double brightness = (SldBrightness?.Value ?? 10) / 10.0;
            Color baseColor = modeColors[currentMode];
            
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(baseColor.A, 
                (byte)(baseColor.R * brightness), 
                (byte)(baseColor.G * brightness), 
                (byte)(baseColor.B * brightness)));
            
            GlowBtn1.Fill = brush; GlowBtn2.Fill = brush; GlowBtn3.Fill = brush; GlowBtn4.Fill = brush;
            GlowBtn5.Fill = brush; GlowBtn6.Fill = brush; GlowEncoder.Fill = brush;
            
            GlowBtn1.Opacity = 1.0; GlowBtn2.Opacity = 1.0; GlowBtn3.Opacity = 1.0; GlowBtn4.Opacity = 1.0;
            GlowBtn5.Opacity = 1.0; GlowBtn6.Opacity = 1.0; GlowEncoder.Opacity = 1.0;

            if (effect == 0)
            {
                NeonGlowRect.StrokeDashArray = null;
                NeonGlowRect.Stroke = brush;
                NeonGlowRect.Opacity = 0.85;
            }
            else if (effect == 1)
            {
                NeonGlowRect.StrokeDashArray = null;
                // Breathing adds 0.05 × speed factor to the phase, and opacity follows (sin + 1) /
                // 2 scaled into 0 to 0.95. At factor 1.2 the step is 0.06, so a 2π cycle takes
                // about 105 ticks, about 3.1 s.
                breathAngle += 0.05 * angleSpeed;
                double intensity = Math.Max(0, (Math.Sin(breathAngle) + 1) / 2 * 0.95);
                NeonGlowRect.Stroke = brush;
                NeonGlowRect.Opacity = intensity;
            }
            else if (effect == 2)
            {
                NeonGlowRect.StrokeDashArray = null;
                // Rainbow advances 4 degrees × speed factor per tick, which is 4.8 at the default
                // speed. The hue only rotates a fixed gradient about its centre.
                rainbowHue += 4.0 * angleSpeed;
                if (rainbowHue >= 360) rainbowHue %= 360;

                LinearGradientBrush rainbowBrush = new LinearGradientBrush();
                rainbowBrush.StartPoint = new Point(0, 0);
                rainbowBrush.EndPoint = new Point(1, 1);

                // Seven stops at hues 0, 60, ..., 300 and 360 mod 360 = 0 are spread evenly from 0
                // to 1, so the gradient starts and ends on the same color.
                for (int i = 0; i <= 6; i++)
                {
                    Color c = ColorFromHSV((i * 60) % 360, 1.0, 1.0);
                    c = Color.FromArgb(c.A, (byte)(c.R * brightness), (byte)(c.G * brightness), (byte)(c.B * brightness));
                    rainbowBrush.GradientStops.Add(new GradientStop(c, i / 6.0));
                }
                
                rainbowBrush.RelativeTransform = new RotateTransform(-rainbowHue, 0.5, 0.5); 

                NeonGlowRect.Stroke = rainbowBrush;
                NeonGlowRect.Opacity = 1.0;
            }
            else if (effect == 3)
            {
                // The dash effect is one 12.5-unit dash and a 141-unit gap, in stroke-thickness
                // units. The offset swings between 0 and 141 with the shared phase, so the dash
                // slides back and forth along the outline.
                breathAngle += 0.06 * angleSpeed;
                double dashProgress = (Math.Sin(breathAngle) + 1) / 2;
                NeonGlowRect.Stroke = brush; 
                NeonGlowRect.StrokeDashArray = new DoubleCollection { 12.5, 141 }; 
                NeonGlowRect.StrokeDashOffset = dashProgress * 141; 
                NeonGlowRect.Opacity = 1.0;
            }
        }

        private Color ColorFromHSV(double hue, double saturation, double value)
        {
            // Hue in degrees picks one of six 60-degree sectors, f is the position inside that
            // sector, and p, q and t are the low, falling and rising channels. Saturation and
            // value must stay in 0 to 1, or Convert.ToByte throws.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);
            value = value * 255;
            byte v = Convert.ToByte(value);
            byte p = Convert.ToByte(value * (1 - saturation));
            byte q = Convert.ToByte(value * (1 - f * saturation));
            byte t = Convert.ToByte(value * (1 - (1 - f) * saturation));

            // For example, hue 90 gives hi 1 and f 0.5, so q = 127.5, which Convert.ToByte rounds
            // to the even 128. The result is (128, 255, 0).
            if (hi == 0) return Color.FromArgb(255, v, t, p);
            if (hi == 1) return Color.FromArgb(255, q, v, p);
            if (hi == 2) return Color.FromArgb(255, p, v, t);
            if (hi == 3) return Color.FromArgb(255, p, q, v);
            if (hi == 4) return Color.FromArgb(255, t, p, v);
            return Color.FromArgb(255, v, p, q);
        }

        private async void ConnectToMacroPadLoop()
        {
            // Every 2 s, tries each port name in reverse list order until one opens. The first
            // port that opens is used, at 115200 baud with DTR and RTS raised.
            while (!isConnected)
            {
                try
                {
                    string[] ports = SerialPort.GetPortNames().Reverse().ToArray();
                    foreach (var port in ports)
                    {
                        try
                        {
                            // A new port object is made per attempt and closed if opening fails.
                            // On success the UI thread sets a cyan status, returns to mode 0 and
                            // plays the connect animation.
                            serialPort = new SerialPort(port) { BaudRate = 115200, DtrEnable = true, RtsEnable = true };
                            serialPort.DataReceived += SerialPort_DataReceived;
                            serialPort.Open(); isConnected = true;
                            Dispatcher.Invoke(() => {
                                StatusDot.Fill = new SolidColorBrush(Colors.Cyan);
                                ChangeMode(0);
                                Storyboard s = (Storyboard)this.FindResource("DeviceConnectAnim");
                                s.Begin();
                            });
                            return;
                        }
                        catch { if (serialPort != null) serialPort.Close(); }
                    }
                }
                catch (Exception) { }
                await Task.Delay(2000);
            }
        }

        private void ChangeMode(int newMode)
        {
            // The mode is set before Invoke, so the change holds even when called from the connect
            // loop's pool thread. Invoke runs the UI work on the UI thread.
            currentMode = newMode;
            Dispatcher.Invoke(() =>
            {
                ModeLabel.Text = currentMode == 0 ? "AKTİF KATMAN: ANA MENÜ" : $"AKTİF KATMAN: MOD {currentMode}";
                UpdatePcbLabels();

                // The mode 0 warning only appears while the remap area is visible, but any nonzero
                // mode hides it and re-enables saving.
                if (RemapSettingsArea.IsVisible && currentMode == 0)
                {
                    TxtMode0Warning.Visibility = Visibility.Visible;
                    BtnSaveGlobal.IsEnabled = false;
                }
                else if (currentMode != 0)
                {
                    TxtMode0Warning.Visibility = Visibility.Collapsed;
                    BtnSaveGlobal.IsEnabled = true;
                }
                UpdateHardware();
            });
        }

        private void UpdatePcbLabels()
        {
            // Mode 0 shows fixed main menu texts. Other modes show each key's stored action, which
            // needs all eight key names in userBinds[currentMode].
            if (currentMode == 0)
            {
                if (LblBtn1 != null) LblBtn1.Text = "Mod 1";
                if (LblBtn2 != null) LblBtn2.Text = "Mod 2";
                if (LblBtn3 != null) LblBtn3.Text = "Mod 3";
                if (LblBtn5 != null) LblBtn5.Text = "Mod 5";
                if (LblBtn4 != null) LblBtn4.Text = "Mod 4";
                if (LblBtn6 != null) LblBtn6.Text = "Mod 6";
                if (LblEncoder != null) LblEncoder.Text = "Sesi Kapat";
                if (LblEncoderTekerlek != null) LblEncoderTekerlek.Text = "Ses Kontrolü (Volume)";
            }
            else
            {
                if (LblBtn1 != null) LblBtn1.Text = userBinds[currentMode]["1"];
                if (LblBtn2 != null) LblBtn2.Text = userBinds[currentMode]["2"];
                if (LblBtn3 != null) LblBtn3.Text = userBinds[currentMode]["3"];
                if (LblBtn5 != null) LblBtn5.Text = userBinds[currentMode]["5"];
                if (LblBtn4 != null) LblBtn4.Text = userBinds[currentMode]["4"];
                if (LblBtn6 != null) LblBtn6.Text = userBinds[currentMode]["6"];
                if (LblEncoder != null) LblEncoder.Text = userBinds[currentMode]["Encoder"];
                if (LblEncoderTekerlek != null) LblEncoderTekerlek.Text = userBinds[currentMode]["EncoderTekerlek"];
            }
        }

        // İNTERNETTEN SÜRÜM KONTROLÜ
        public async void BtnCheckAppUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The status text shows the connecting message first. It stays on that message if the
            // download succeeds but no app_version is found.
            TxtAppUpdateStatus.Visibility = Visibility.Visible;
            TxtAppUpdateStatus.Text = "⏳ Sunucuya bağlanılıyor, lütfen bekleyin...";
            TxtAppUpdateStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#00c8ff")!;
            BtnInstallApp.Visibility = Visibility.Collapsed;

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string jsonString = await client.GetStringAsync(serverVersionUrl);
                    // Pulls the first "app_version": "..." pair from the downloaded text with a
                    // lazy regex instead of parsing JSON, so the value runs up to the next quote.
                    var match = Regex.Match(jsonString, "\"app_version\"\\s*:\\s*\"(.*?)\"");
                    if (match.Success)
                    {
                        string onlineVersion = match.Groups[1].Value;
                        // Any difference counts as an update, without ordering the versions; both
                        // a higher and a lower server value show the install button.
                        if (onlineVersion != currentAppVersion)
                        {
                            TxtAppUpdateStatus.Text = "🎉 Yeni sürüm bulundu! (v" + onlineVersion + ")";
                            TxtAppUpdateStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#00ff00")!;
                            BtnInstallApp.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            TxtAppUpdateStatus.Text = "✅ Uygulamanız güncel.";
                            TxtAppUpdateStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#a0a8bf")!;
                        }
                    }
                }
            }
            catch
            {
                // Any network, HTTP or download error ends here.
                TxtAppUpdateStatus.Text = "❌ Sunucuya bağlanılamadı.";
                TxtAppUpdateStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#ff3333")!;
            }
        }

        // İNTERNETTEN KURULUM
        private async void BtnInstallApp_Click(object sender, RoutedEventArgs e)
        {
            // The install button is hidden and checking is disabled while downloading. The setup
            // is written to the temp path and started through the shell with silent installer
            // arguments, and the app shuts down right after starting it.
            BtnInstallApp.Visibility = Visibility.Collapsed;
            BtnCheckAppUpdate.IsEnabled = false;
            try
            {
                TxtAppUpdateStatus.Text = "📥 İndiriliyor, lütfen bekleyin...";
                using (HttpClient client = new HttpClient())
                {
                    byte[] fileBytes = await client.GetByteArrayAsync(serverSetupUrl);
                    await File.WriteAllBytesAsync(downloadedSetupPath, fileBytes);
                    
                    TxtAppUpdateStatus.Text = "⚡ Kurulum başlatılıyor...";
                    ProcessStartInfo psi = new ProcessStartInfo { FileName = downloadedSetupPath, Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", UseShellExecute = true };
                    Process.Start(psi);
                    System.Windows.Application.Current.Shutdown(); 
                }
            }
            catch (Exception ex) { TxtAppUpdateStatus.Text = "❌ Hata oluştu: " + ex.Message; BtnCheckAppUpdate.IsEnabled = true; }
        }

        // İNTERNETTEN DONANIM KONTROLÜ
        public async void BtnCheckFwUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Works like the app check but reads fw_version. The value is compared with the
            // currentFwVersion field, not with anything read from the device.
            TxtFwUpdateStatus.Visibility = Visibility.Visible;
            TxtFwUpdateStatus.Text = "⏳ Sunucuya bağlanılıyor, lütfen bekleyin...";
            TxtFwUpdateStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#00c8ff")!;
            BtnInstallFw.Visibility = Visibility.Collapsed;

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string jsonString = await client.GetStringAsync(serverVersionUrl);
                    var match = Regex.Match(jsonString, "\"fw_version\"\\s*:\\s*\"(.*?)\"");
                    if (match.Success)
                    {
                        string onlineFwVer = match.Groups[1].Value;
                        if (onlineFwVer != currentFwVersion)
                        {
                            TxtFwUpdateStatus.Text = "🎉 Yeni yazılım bulundu! (v" + onlineFwVer + ")";
                            TxtFwUpdateStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#ff00ff")!;
                            BtnInstallFw.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            TxtFwUpdateStatus.Text = "✅ Cihazınız güncel.";
                            TxtFwUpdateStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#a0a8bf")!;
                        }
                    }
                }
            }
            catch
            {
                TxtFwUpdateStatus.Text = "❌ Sunucuya bağlanılamadı.";
                TxtFwUpdateStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#ff3333")!;
            }
        }

        // İNTERNETTEN FLAŞLAMA
        private async void BtnInstallFw_Click(object sender, RoutedEventArgs e)
        {
            // Flashing steps, in order: download the firmware, reopen the device port at 1200 baud
            // for 100 ms, poll for a drive holding INFO_UF2.TXT, copy the file there as
            // update.uf2, then restart the connect loop.
            BtnInstallFw.Visibility = Visibility.Collapsed;
            BtnCheckFwUpdate.IsEnabled = false;
            try
            {
                TxtFwUpdateStatus.Text = "📥 İndiriliyor...";
                using (HttpClient client = new HttpClient())
                {
                    byte[] fileBytes = await client.GetByteArrayAsync(serverFwUrl);
                    await File.WriteAllBytesAsync(downloadedFwPath, fileBytes);
                    TxtFwUpdateStatus.Text = "🔄 Cihaz güncelleme moduna alınıyor...";
                    
                    if (serialPort != null && serialPort.IsOpen)
                    {
                        // The normal port is closed first so its name can be reopened at 1200
                        // baud. With no open port this step is skipped, and only the drive search
                        // runs.
                        string portName = serialPort.PortName;
                        serialPort.Close();
                        await Task.Delay(500);
                        SerialPort bootPort = new SerialPort(portName, 1200);
                        bootPort.Open(); await Task.Delay(100); bootPort.Close();
                    }

                    TxtFwUpdateStatus.Text = "⏳ Cihaz aranıyor (Lütfen bekleyin)...";
                    string rp2040Drive = "";
                    // Up to 30 rounds, 500 ms apart, so the search gives up after about 15 s plus
                    // scanning time.
                    for (int i = 0; i < 30; i++)
                    {
                        foreach (DriveInfo drive in DriveInfo.GetDrives())
                        {
                            // Drives that are not ready, or that throw while being checked, are
                            // skipped.
                            try { if (drive.IsReady && File.Exists(Path.Combine(drive.RootDirectory.FullName, "INFO_UF2.TXT"))) { rp2040Drive = drive.RootDirectory.FullName; break; } } catch { }
                        }
                        if (rp2040Drive != "") break;
                        await Task.Delay(500);
                    }

                    // On timeout, control passes to HandleDeviceDisconnect, which acts only if
                    // isConnected is still set.
                    if (rp2040Drive == "") { TxtFwUpdateStatus.Text = "❌ Cihaz bulunamadı."; BtnCheckFwUpdate.IsEnabled = true; HandleDeviceDisconnect(); return; }

                    TxtFwUpdateStatus.Text = "⚡ Yazılım cihaza flaşlanıyor...";
                    File.Copy(downloadedFwPath, Path.Combine(rp2040Drive, "update.uf2"), true);

                    TxtFwUpdateStatus.Text = "✅ Donanım başarıyla güncellendi! Cihaz yeniden başlatılıyor.";
                    // isConnected is cleared directly here, so the new connect loop keeps
                    // searching until the restarted device's port opens.
                    BtnCheckFwUpdate.IsEnabled = true; isConnected = false;
                    Task.Run(() => ConnectToMacroPadLoop());
                }
            }
            catch (Exception ex) { TxtFwUpdateStatus.Text = "❌ Hata: " + ex.Message; BtnCheckFwUpdate.IsEnabled = true; if (serialPort != null && !serialPort.IsOpen) HandleDeviceDisconnect(); }
        }
    }
}
