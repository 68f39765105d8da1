/*
 * The launcher's main window. It gates the UI on a sign-in state, restores or creates a session
 * through an ApiClient, shows one shared overlay dialog in several modes, previews and uploads
 * skins, and prepares and runs the game process. State shared across handlers includes signedIn,
 * rank, account, pendingSkin, gameProcess, launchCancellation and the busy flags.
 * sessionGeneration is raised on sign-out and on close; each async flow copies it before awaiting
 * and drops its result if it has changed. UpdateAccountView turns signedIn, rank and gameProcess
 * into layout. Command-line flags turn on a demo mode that skips the server and animates progress
 * with a timer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;

namespace Oven.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drives demo-mode progress: each 80 ms tick adds one percent in Tick, so a run from 0 to 100
    /// takes about 8 seconds (100 × 80 ms).
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(80) };
    /// <summary>
    /// dialogMode selects the panel ShowDialog shows and what DialogAction_Click does. rank is
    /// "player", "pro" or "premium", and UpdateAccountView shows any other value as player.
    /// </summary>
    private string dialogMode = "", rank = "player";
    private bool signedIn;
    /// <summary>
    /// Non-null only while a real launch in Play_Click is preparing or running. A Play click while
    /// it is set cancels that launch instead of starting another.
    /// </summary>
    private CancellationTokenSource launchCancellation;
    /// <summary>
    /// Set once the game process is built. UpdateAccountView keeps Play disabled while it is
    /// non-null, and Play_Click clears it in its finally block.
    /// </summary>
    private Process gameProcess;
    /// <summary>
    /// PNG bytes waiting to be installed from the skin dialog. DialogAction_Click applies or
    /// uploads them and then sets this to null, and ClearAccount drops them.
    /// </summary>
    private byte[] pendingSkin;
    private ApiClient api;
    private bool demoMode;
    /// <summary>
    /// Re-entrancy guards. loginBusy blocks duplicate logins and is also set during startup checks.
    /// skinBusy blocks closing the overlay and makes refreshes skip. refreshBusy stops refreshes
    /// from overlapping.
    /// </summary>
    private bool loginBusy, skinBusy, refreshBusy;
    /// <summary>
    /// Raised by ClearAccount and on window close. Async flows compare their copy of it after each
    /// await, so a reply that arrives after sign-out is never applied to the guest view or to a
    /// later session.
    /// </summary>
    private int sessionGeneration;
    /// <summary>
    /// The last profile received from the server. RefreshAccountAsync compares its skin revision
    /// and model with a fresh profile; null forces a skin download.
    /// </summary>
    private UserProfile account;
    /// <summary>
    /// Polls the profile once a minute while signed in. It starts after login or session restore
    /// and is stopped by ClearAccount and on close.
    /// </summary>
    private readonly DispatcherTimer accountTimer = new() { Interval = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// With null, the other constructor builds its ApiClient from saved launcher settings.
    /// </summary>
    public MainWindow() : this(null) { }

    /// <summary>
    /// A non-null injectedApi replaces the settings-built client and also turns off the startup
    /// update check and session restore in the Loaded handler.
    /// </summary>
    public MainWindow(ApiClient injectedApi)
    {
        LauncherLog.Event("window.start");
        InitializeComponent();
        ClientVersion.Text = "Oven Launcher · " + typeof(MainWindow).Assembly.GetName().Version.ToString(3);
        // The frame helper is created in SourceInitialized, the point where the window handle
        // exists.
        SourceInitialized += (_, _) => new WindowFrameSupport(this);
        StateChanged += (_, _) => UpdateWindowCorners();
        ProfileFace.Source = Character.FaceBitmap;
        string[] args = Environment.GetCommandLineArgs();
        // Either preview flag turns on demo mode, which starts signed in. --login-preview then
        // overrides that and shows the login overlay.
        demoMode = Array.IndexOf(args, "--demo-profile") >= 0 || Array.IndexOf(args, "--render-preview") >= 0;
        signedIn = demoMode;
        if (Array.IndexOf(args, "--login-preview") >= 0)
            signedIn = false;
        // If the settings cannot be read, api stays null and the error is shown once the window
        // loads. Login_Click refuses to continue while api is null.
        try { api = injectedApi ?? new ApiClient(LauncherSettings.Load()); }
        catch (Exception error) when (error is IOException or SerializationException or UnauthorizedAccessException or ArgumentException)
        {
            Loaded += (_, _) => ShowLoginError("Проверь конфигурацию сервера в launcher.settings.json.");
        }
        // The flags are checked in order, so --premium wins when both are given.
        if (Array.IndexOf(args, "--pro") >= 0)
            rank = "pro";
        if (Array.IndexOf(args, "--premium") >= 0)
            rank = "premium";
        // Runs after signedIn and rank are set, so the first layout matches them.
        UpdateAccountView();
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        // In render-preview mode the window saves a PNG of itself once its content has rendered,
        // then closes.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--render-preview") >= 0)
            ContentRendered += ExportPreview;
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--compact") >= 0)
        {
            Width = MinWidth;
            Height = MinHeight;
        }
        timer.Tick += Tick;
        // sessionGeneration is raised first so that any awaited login, refresh or launch discards
        // its result. The password box is wiped, a pending launch is cancelled and the client is
        // disposed.
        Closed += (_, _) => { sessionGeneration++; timer.Stop(); accountTimer.Stop(); LoginPassword.Clear(); launchCancellation?.Cancel(); api?.Dispose(); };
        // The Task is awaited only to finish the call. RefreshAccountAsync handles its own
        // expected errors and returns false.
        accountTimer.Tick += async (_, _) => await RefreshAccountAsync();
        // Caps Lock can change while the window is inactive, so the hint is rechecked on every
        // activation as well as on key-up.
        Activated += (_, _) => LoginCapsLock.Visibility = Keyboard.IsKeyToggled(Key.Capital) ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) =>
        {
            string[] startupArgs = Environment.GetCommandLineArgs();
            // Passes every argument except the first, which is the executable path. Any argument
            // equal to that path is dropped too.
            LauncherUpdater.Acknowledge(Array.FindAll(startupArgs, x => x != Environment.GetCommandLineArgs()[0]));
            // The update check runs only for a real, non-injected client, and either
            // --skip-update-once or --update-ready skips it.
            if (!demoMode && injectedApi == null && Array.IndexOf(startupArgs, "--skip-update-once") < 0 && Array.IndexOf(startupArgs, "--update-ready") < 0)
            {
                // Login stays locked while the check runs. The callback lets the check write its
                // status onto the login button.
                loginBusy = true;
                LoginSubmit.IsEnabled = false;
                LoginSubmit.Content = "Проверяем обновления…";
                try
                {
                    // A true result shuts the application down before login. A failure is logged,
                    // and startup carries on as if no update were found.
                    if (await LauncherUpdater.CheckAsync(LauncherSettings.Load(), label => LoginSubmit.Content = label))
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                }
                catch (Exception error)
                {
                    LauncherLog.Event("update.check_failed", error);
                }
                finally
                {
                    loginBusy = false;
                    LoginSubmit.IsEnabled = true;
                    LoginSubmit.Content = "Войти";
                }
            }
            // True means a saved session exists. The profile and skin are then fetched with it
            // before the user counts as signed in.
            if (!demoMode && injectedApi == null && api != null && api.RestoreSession())
            {
                // Copied before the awaits, so a sign-out or close during the requests leaves the
                // restored profile unapplied.
                int generation = sessionGeneration;
                loginBusy = true;
                LoginSubmit.IsEnabled = false;
                LoginSubmit.Content = "Восстанавливаем вход…";
                try
                {
                    UserProfile user = await api.GetProfileAsync();
                    SkinDownload skin = await api.GetSkinAsync();
                    if (generation != sessionGeneration) return;
                    ApplySkin(skin);
                    signedIn = true;
                    ApplyAccount(user);
                    accountTimer.Start();
                }
                catch (ApiException error) when (error.Status == HttpStatusCode.Unauthorized) { api.ForgetSession(); }
                catch (Exception error) when (error is ApiException or IOException or HttpRequestException or TaskCanceledException or CryptographicException or UnauthorizedAccessException or SerializationException or XmlException or NotSupportedException or ArgumentException)
                {
                    // A 401 silently forgets the saved session and leaves the login form up. Any
                    // other listed error keeps the session on disk and shows this message, so a
                    // later start can try again.
                    ShowLoginError("Не удалось восстановить вход. Проверь подключение и перезапусти лаунчер. Сохранённая сессия не удалена.");
                }
                finally
                {
                    loginBusy = false;
                    LoginSubmit.IsEnabled = true;
                    LoginSubmit.Content = "Войти";
                }
            }
            // The name field gets focus only when neither demo mode nor session restore has signed
            // the user in.
            if (!signedIn)
                LoginName.Focus();
        };
        // Escape closes the overlay dialog, except while a skin upload is running.
        PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape && !skinBusy) Overlay.Visibility = Visibility.Collapsed; };
        // These flags open a dialog at startup. ShowDialog shows the login form instead when
        // nobody is signed in.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--skin-dialog") >= 0)
            Skin_Click(this, new RoutedEventArgs());
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--settings-dialog") >= 0)
            Settings_Click(this, new RoutedEventArgs());
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--manual-memory") >= 0)
            MemoryManual.IsChecked = true;
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--profile-dialog") >= 0)
            Profile_Click(this, new RoutedEventArgs());
        // The loading preview starts demo progress, sets it to 42 and runs one tick, which gives
        // 43. It then stops the timer so the exported image shows a fixed mid-launch state.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--render-preview") >= 0 && Array.IndexOf(Environment.GetCommandLineArgs(), "--loading-preview") >= 0)
        {
            UpdateAccountView();
            Play_Click(this, new RoutedEventArgs());
            LaunchProgress.Value = 42;
            Tick(this, EventArgs.Empty);
            timer.Stop();
        }
    }

    /// <summary>
    /// The clip follows the content size, so the corners are recomputed on every resize.
    /// </summary>
    private void WindowContent_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateWindowCorners();

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to the title bar. A press on any button inside the bar
        // is left to that button and does not start a drag.
        for (DependencyObject source = e.OriginalSource as DependencyObject; source != null && source != sender; source = VisualTreeHelper.GetParent(source))
            if (source is System.Windows.Controls.Primitives.ButtonBase)
                return;
        // A double-click toggles maximize, as a native title bar does.
        if (e.ClickCount == 2) { Maximize_Click(sender, e); return; }
        // Dragging a maximized window first restores it under the cursor and keeps the cursor's
        // horizontal fraction. At x = 900 on an 1800-wide window the ratio is 0.5, so a 1000-wide
        // restored window gets Left = cursorX − 500.
        if (WindowState == WindowState.Maximized)
        {
            double ratio = e.GetPosition(this).X / ActualWidth;
            Point point = PointToScreen(e.GetPosition(this));
            // PointToScreen returns device pixels. TransformFromDevice turns them into the
            // device-independent units that Left and Top use, so the math also holds on scaled
            // displays.
            Matrix transform = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            Point logicalPoint = transform.Transform(point);
            // Read before WindowState changes; RestoreBounds holds the normal-size bounds.
            double restoredWidth = RestoreBounds.Width;
            WindowState = WindowState.Normal;
            Left = logicalPoint.X - restoredWidth * ratio;
            // Puts the window's top 18 units above the cursor, so the pointer lands on the title
            // bar.
            Top = logicalPoint.Y - 18;
        }
        DragMove();
    }

    private void UpdateWindowCorners()
    {
        // Also called from StateChanged and SizeChanged, which can fire before these named
        // elements exist.
        if (WindowFrame == null || WindowContent == null) return;
        // A maximized window has square corners; otherwise the radius is 28. The clip uses radius
        // − 1 (27) to stay inside the frame's border, and Math.Max keeps it at 0 rather than −1
        // when maximized.
        double radius = WindowState == WindowState.Maximized ? 0 : 28;
        WindowFrame.CornerRadius = new CornerRadius(radius);
        WindowContent.Clip = new RectangleGeometry(
            new Rect(0, 0, WindowContent.ActualWidth, WindowContent.ActualHeight),
            Math.Max(0, radius - 1), Math.Max(0, radius - 1));
    }

    private void ExportPreview(object sender, EventArgs e)
    {
        // Deferred to ApplicationIdle so that layout and rendering have settled before the
        // capture.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            string output = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview.png");
            // At 96 DPI one pixel equals one device-independent unit, so the PNG is ActualWidth ×
            // ActualHeight pixels.
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // Creates or overwrites preview.png next to the executable, then closes the window.
            using (var file = File.Create(output)) encoder.Save(file);
            Close();
        }), DispatcherPriority.ApplicationIdle);
    }

    private void Minimize_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximize_Click(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object s, RoutedEventArgs e) => Close();
    private void Home_Click(object s, RoutedEventArgs e) => Overlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The about mode uses the shared Done button and hides every extra panel.
    /// </summary>
    private void About_Click(object s, RoutedEventArgs e) => ShowDialog("about", "Добро пожаловать в Oven", "Место для тех, кто любит строить, исследовать и играть вместе. Один мир, общая история и сборка модов, которая делает каждое приключение особенным.\n\nMinecraft 1.21.1 · NeoForge.");

    private void OpenLauncherLogs_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell can open it even before anything has been
            // logged. A failure is logged and reported in the dialog text.
            Directory.CreateDirectory(LauncherLog.DirectoryPath);
            Process.Start(new ProcessStartInfo(LauncherLog.DirectoryPath) { UseShellExecute = true });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            LauncherLog.Event("logs.open_failed", error);
            DialogText.Text = "Не удалось открыть папку логов.";
        }
    }

    private void OpenLogs_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The game's own logs folder under GameLauncher.GameDirectory. Unlike the launcher-log
            // handler, failures here are shown but not logged.
            var logsDirectory = Path.Combine(GameLauncher.GameDirectory, "logs");
            Directory.CreateDirectory(logsDirectory);
            Process.Start(new ProcessStartInfo(logsDirectory) { UseShellExecute = true });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            DialogText.Text = "Не удалось открыть папку логов.";
        }
    }

    private void Settings_Click(object s, RoutedEventArgs e) => ShowDialog("settings", "Настройки", "Память и поведение лаунчера — под тебя.");

    private void Community_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the network name, which is used as the dialog title and in the
        // body text.
        string network = ((Button)sender).Tag as string;
        ShowDialog("about", network, "Ссылка на " + network + " проекта Oven появится здесь позже.");
    }

    /// <summary>
    /// Signed-out users get the login form. Real accounts refresh first and see the read-only
    /// account dialog only if the refresh did not sign them out. Demo mode opens the editable
    /// profile dialog filled with the current name and rank.
    /// </summary>
    private async void Profile_Click(object s, RoutedEventArgs e)
    {
        if (!signedIn)
        {
            ShowLogin();
            return;
        }
        if (!demoMode)
        {
            await RefreshAccountAsync();
            if (signedIn) ShowDialog("account", ProfileName.Text, ProfileStatus.Text);
            return;
        }
        NameInput.Text = ProfileName.Text;
        RankPro.IsChecked = rank == "pro";
        RankPremium.IsChecked = rank == "premium";
        RankPlayer.IsChecked = rank == "player";
        ShowDialog("profile", "Твой профиль", "Выбери имя и ранг для предпросмотра. Демонстрационный режим.");
    }

    private void ShowLogin()
    {
        // Resets the login form: hides any open dialog, wipes the password and the old error,
        // shows the overlay and focuses the name.
        Overlay.Visibility = Visibility.Collapsed;
        LoginPassword.Clear();
        LoginErrorBox.Visibility = Visibility.Collapsed;
        LoginOverlay.Visibility = Visibility.Visible;
        LoginName.Focus();
    }

    private void Login_KeyUp(object sender, KeyEventArgs e) => LoginCapsLock.Visibility = Keyboard.IsKeyToggled(Key.Capital) ? Visibility.Visible : Visibility.Collapsed;

    private void Login_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits only when focus is in the name or password box. Marking it handled keeps
        // the key from reaching other controls.
        if (e.Key != Key.Return || (!LoginName.IsKeyboardFocusWithin && !LoginPassword.IsKeyboardFocusWithin)) return;
        e.Handled = true;
        Login_Click(sender, new RoutedEventArgs());
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        // Opens the API client's registration page in the default browser, or a built-in address
        // when there is no client.
        try { Process.Start(new ProcessStartInfo(api?.RegistrationUri.AbsoluteUri ?? "https://accounts.example/register") { UseShellExecute = true }); }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
            LoginError.Text = "Не удалось открыть страницу регистрации в браузере.";
            LoginErrorBox.Visibility = Visibility.Visible;
        }
    }

    private void ShowLoginError(string message)
    {
        LoginError.Text = message;
        LoginErrorBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Exception types treated as transport or local I/O failures. Callers combine this test with
    /// ApiException in their catch filters.
    /// </summary>
    private static bool IsConnectionError(Exception error) => error is HttpRequestException or TaskCanceledException or IOException or CryptographicException or UnauthorizedAccessException or SerializationException or XmlException or NotSupportedException or ArgumentException;

    /// <summary>
    /// Logs the error, then maps it to user text. Server messages pass through unchanged,
    /// cryptographic failures get a device-key message, and everything else gets a generic
    /// connection message.
    /// </summary>
    private static string RequestError(Exception error)
    {
        LauncherLog.Event("account.request_failed", error);
        if (error is ApiException) return error.Message;
        if (error is CryptographicException) return "Не удалось открыть защищённый ключ устройства Windows. Перезапусти лаунчер; при повторной ошибке отправь логи поддержке.";
        return "Не удалось связаться с сервером. Проверь подключение и попробуй снова.";
    }

    /// <summary>
    /// Validates the input locally and locks the button. It moves the password into a SecureString
    /// and clears the box, then logs in and fetches the skin. Both are applied only if the session
    /// generation has not changed.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (loginBusy) return;
        string name = LoginName.Text.Trim();
        // After trimming, the name must be 3 to 16 ASCII letters, digits or underscores. "Steve_1"
        // passes; "ab" and Cyrillic names fail. This matches the regex in DialogAction_Click.
        if (name.Length is < 3 or > 16 || name.Any(c => !((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '_')))
        {
            ShowLoginError("Введи корректное имя Oven.");
            return;
        }
        if (string.IsNullOrEmpty(LoginPassword.Password))
        {
            ShowLoginError("Введи пароль Oven.");
            return;
        }
        if (api == null)
        {
            ShowLoginError("Сервер входа не настроен в файле launcher.settings.json.");
            return;
        }
        loginBusy = true;
        int generation = sessionGeneration;
        LoginSubmit.IsEnabled = false;
        LoginSubmit.Content = "Входим…";
        LoginErrorBox.Visibility = Visibility.Collapsed;
        // The box is cleared right after copying, so the password does not stay in the UI while
        // the request runs. The SecureString is disposed when the method exits.
        using var password = new System.Security.SecureString();
        foreach (char character in LoginPassword.Password) password.AppendChar(character);
        LoginPassword.Clear();
        try
        {
            UserProfile user = await api.LoginAsync(name, password);
            SkinDownload skin = await api.GetSkinAsync();
            // A sign-out or close during the requests discards the result, and the finally block
            // still re-enables the button.
            if (generation != sessionGeneration) { return; }
            ApplySkin(skin);
            signedIn = true;
            ApplyAccount(user);
            LoginOverlay.Visibility = Visibility.Collapsed;
            LoginName.Text = "";
            LoginPassword.Clear();
            accountTimer.Start();
        }
        catch (ApiException error) when (error.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or (HttpStatusCode)429 or HttpStatusCode.ServiceUnavailable)
        {
            // For 401, 403, 429 and 503 the server's message is shown as is, without logging.
            // Other API and connection errors go through RequestError, which logs them first.
            ShowLoginError(error.Message);
        }
        catch (ApiException error) { ShowLoginError(RequestError(error)); }
        catch (Exception error) when (IsConnectionError(error)) { ShowLoginError(RequestError(error)); }
        finally { loginBusy = false; LoginSubmit.IsEnabled = true; LoginSubmit.Content = "Войти"; }
    }

    private void ApplySkin(SkinDownload skin)
    {
        using var stream = new MemoryStream(skin.Bytes);
        Character.LoadSkin(stream);
        Character.SetSlim(skin.Slim);
        // The profile icon is refreshed after loading, so the face matches the new skin and model.
        ProfileFace.Source = Character.FaceBitmap;
    }

    private void ApplyAccount(UserProfile user)
    {
        // Stores the profile, shows its name and rank, and rebuilds the layout through
        // UpdateAccountView.
        account = user;
        ProfileName.Text = user.Username;
        rank = user.Rank;
        UpdateAccountView();
    }

    /// <summary>
    /// Returns true at once in demo mode, or after a successful fetch. It returns false when signed
    /// out, when a refresh or skin upload is already running, when api is null, when the session
    /// changed mid-request, or on error.
    /// </summary>
    private async Task<bool> RefreshAccountAsync()
    {
        if (demoMode) return true;
        if (!signedIn || refreshBusy || skinBusy || api == null) return false;
        refreshBusy = true;
        int generation = sessionGeneration;
        try
        {
            var user = await api.GetProfileAsync();
            if (generation != sessionGeneration) return false;
            // The skin is downloaded only when no profile is stored or the skin revision or model
            // has changed, so a routine poll is usually a single request.
            if (account == null || user.SkinRevision != account.SkinRevision || user.SkinModel != account.SkinModel)
            {
                var skin = await api.GetSkinAsync();
                if (generation != sessionGeneration) return false;
                ApplySkin(skin);
            }
            ApplyAccount(user);
            return true;
        }
        catch (ApiException error) when (error.Status == HttpStatusCode.Unauthorized)
        {
            // Unauthorized means the server ended the session. The account is cleared and the
            // login form shown, unless another session change already happened.
            if (generation == sessionGeneration) { ClearAccount(); ShowLoginError("Сессия завершилась. Войди снова."); }
            return false;
        }
        catch (Exception error) when (error is ApiException || IsConnectionError(error))
        {
            if (generation == sessionGeneration)
            {
                // Connection problems appear in the progress panel rather than a dialog, and the
                // user stays signed in.
                ProgressPanel.Visibility = Visibility.Visible;
                ProgressLabel.Text = "Нет связи с сервером";
                ProgressDetail.Text = "Проверь подключение и попробуй снова.";
            }
            return false;
        }
        finally { refreshBusy = false; }
    }

    /// <summary>
    /// Drives the signed-in/out layout (main content enabled, login overlay, exit and play buttons)
    /// as well as the rank badge. Every change to signedIn or gameProcess must call it.
    /// </summary>
    private void UpdateAccountView()
    {
        MainContent.IsEnabled = signedIn;
        LoginOverlay.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        ExitButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // Play stays disabled while a game process exists, even when signed in.
        PlayButton.IsEnabled = signedIn && gameProcess == null;
        PlayButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        // Any rank other than "premium" or "pro" gets the default player text and colours.
        ProfileStatus.Text = rank == "premium" ? "Premium" : rank == "pro" ? "Pro" : "Игрок";
        var converter = new BrushConverter();
        ProfileStatus.Foreground = (Brush)converter.ConvertFromString(rank == "premium" ? "#FFF0C5" : rank == "pro" ? "#CAF7D7" : "#C3C3C3");
        RankBadge.BorderBrush = (Brush)converter.ConvertFromString(rank == "premium" ? "#A98A4C" : rank == "pro" ? "#437F5A" : "#3D3D3D");
        string[] colors = rank == "premium" ? new[] { "#72542D", "#4A3926", "#635033" } : rank == "pro" ? new[] { "#28543C", "#1C352A", "#284735" } : new[] { "#292929", "#252525", "#292929" };
        var group = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        // Three stops at offsets 0, 0.5 and 1 (i / 2.0) along the diagonal from top-left to
        // bottom-right.
        for (int i = 0; i < 3; i++) group.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(colors[i]), i / 2.0));
        RankBadge.Background = group;
    }

    private async void Logout_Click(object s, RoutedEventArgs e)
    {
        // The logout request starts before ClearAccount forgets the local session and is awaited
        // afterwards. The UI therefore signs out at once, even when the server is slow or down.
        var remote = !demoMode && api != null ? api.LogoutAsync() : Task.CompletedTask;
        ClearAccount();
        try { await remote; }
        catch (Exception error) when (error is ApiException || IsConnectionError(error))
        {
            // Shown only if nobody has signed in again while the request was pending.
            if (!signedIn) ShowLoginError("Выход выполнен на устройстве. Сервер недоступен; удалённая сессия истечёт автоматически.");
        }
    }

    private void ClearAccount()
    {
        // Raising the generation first invalidates every pending request and launch before the
        // state is reset. The method then stops both timers, forgets the session, cancels any
        // launch, restores the bundled default skin and shows the login form.
        sessionGeneration++;
        accountTimer.Stop();
        api?.ForgetSession();
        account = null;
        pendingSkin = null;
        signedIn = false;
        timer.Stop();
        ResetLaunch();
        ProfileName.Text = "Гость";
        rank = "player"; 
        launchCancellation?.Cancel();
        UpdateAccountView();
        NameInput.Text = "";
        LoginName.Text = "";
        ExitButton.Visibility = Visibility.Collapsed;
        // The default skin is a pack resource inside the application assembly.
        using var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Oven Launcher;component/Assets/steve.png")).Stream;
        Character.LoadSkin(stream);
        Character.SetSlim(false);
        ProfileFace.Source = Character.FaceBitmap;
        ShowLogin();
    }

    private void Skin_Click(object s, RoutedEventArgs e)
    {
        // Saves the current skin as PNG into pendingSkin, so the dialog can preview it and Install
        // works even before a new file is picked.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Character.SkinBitmap));
        using (var memory = new MemoryStream())
        {
            encoder.Save(memory);
            pendingSkin = memory.ToArray();
        }
        using (var memory = new MemoryStream(pendingSkin))
            SkinPreview.LoadSkin(memory);
        SkinPreview.SetSlim(Character.Slim);
        ClassicModel.IsChecked = !Character.Slim;
        SlimModel.IsChecked = Character.Slim;
        // Legacy 64×32 skins support only the classic model, so the slim option is disabled for
        // them.
        SlimModel.IsEnabled = !Character.Legacy;
        ModelHint.Text = Character.Legacy ? "Для скинов 64×32 доступна только Classic." : "";
        ShowDialog("skin", "Сменить скин", "Загрузи образ и выбери подходящую модель.");
    }

    private void PickSkin_Click(object s, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Minecraft скин (*.png)|*.png", Title = "Выбрать скин Minecraft", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The size is checked before reading, capping skins at 1 MB (1,048,576 bytes). The
            // preview loads the bytes before pendingSkin is replaced, so a file that fails to load
            // keeps the previous choice.
            if (new FileInfo(dialog.FileName).Length > 1024 * 1024) throw new InvalidDataException("Размер файла скина не должен превышать 1 МБ.");
            byte[] bytes = File.ReadAllBytes(dialog.FileName);
            using (var memory = new MemoryStream(bytes))
                SkinPreview.LoadSkin(memory);
            pendingSkin = bytes;
            // The model controls follow the newly loaded skin's slim flag and legacy state, as
            // read from the preview.
            SlimModel.IsEnabled = !SkinPreview.Legacy;
            ClassicModel.IsChecked = !SkinPreview.Slim;
            SlimModel.IsChecked = SkinPreview.Slim;
            ModelHint.Text = SkinPreview.Legacy ? "Для скинов 64×32 доступна только Classic." : "";
            DialogText.Text = "Выбери модель рук и установи скин.";
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or FileFormatException or ArgumentException) { DialogText.Text = error.Message; }
    }

    private void SkinModel_Checked(object s, RoutedEventArgs e)
    {
        // Fires for both model radio buttons, including during XAML setup when these controls can
        // still be null.
        if (SkinPreview != null && SlimModel != null) SkinPreview.SetSlim(SlimModel.IsChecked == true);
    }

    /// <summary>
    /// mode chooses the visible panel, the dialog width (640 skin, 580 settings, 460 otherwise) and
    /// the action button's style and label. It is also stored for DialogAction_Click. Signed-out
    /// callers get the login form instead.
    /// </summary>
    private void ShowDialog(string mode, string title, string body)
    {
        if (!signedIn)
        {
            ShowLogin();
            return;
        }
        dialogMode = mode;
        DialogTitle.Text = title;
        DialogText.Text = body;
        SettingsPanel.Visibility = mode == "settings" ? Visibility.Visible : Visibility.Collapsed;
        ProfilePanel.Visibility = mode == "profile" ? Visibility.Visible : Visibility.Collapsed;
        SkinPanel.Visibility = mode == "skin" ? Visibility.Visible : Visibility.Collapsed;
        DialogShell.Width = mode == "skin" ? 640 : (mode == "settings" ? 580 : 460);
        DialogCancel.Visibility = mode == "skin" ? Visibility.Visible : Visibility.Collapsed;
        // Every dialog other than skin or profile (settings, about, account) shares the compact
        // "Done" button.
        bool doneDialog = mode != "skin" && mode != "profile";
        // A NaN width lets the profile's Save button stretch across the dialog.
        DialogAction.Width = mode == "skin" ? 200 : (doneDialog ? 136 : double.NaN);
        DialogAction.HorizontalAlignment = mode == "skin" || doneDialog ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        DialogAction.Style = (Style)FindResource(doneDialog ? "DoneButtonStyle" : mode == "skin" ? "SkinInstallStyle" : "PlayButtonStyle");
        DialogAction.Background = (Brush)FindResource(doneDialog ? "DoneBackground" : mode == "skin" ? "SkinInstallBackground" : "LaunchBackground");
        DialogAction.Foreground = new SolidColorBrush(doneDialog ? Color.FromRgb(239, 239, 239) : mode == "skin" ? Color.FromRgb(35, 35, 35) : Color.FromRgb(241, 214, 190));
        DialogAction.Content = mode == "skin" ? "Установить скин" : mode == "profile" ? "Сохранить" : "Готово";
        Overlay.Visibility = Visibility.Visible;
        // Tab cycles inside the overlay, so keyboard focus cannot leave the dialog.
        KeyboardNavigation.SetTabNavigation(Overlay, KeyboardNavigationMode.Cycle);
        if (mode == "profile")
        {
            NameInput.Focus();
            NameInput.SelectAll();
        }
        else DialogAction.Focus();
    }

    /// <summary>
    /// Closing the overlay is blocked during a skin upload, as with the Escape handler.
    /// </summary>
    private void Dismiss_Click(object s, RoutedEventArgs e) { if (!skinBusy) Overlay.Visibility = Visibility.Collapsed; }
    private void Overlay_MouseDown(object s, MouseButtonEventArgs e) { if (!skinBusy) Overlay.Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Marks clicks inside the dialog as handled so they do not reach Overlay_MouseDown and close
    /// it.
    /// </summary>
    private void Dialog_MouseDown(object s, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Profile mode saves only in demo mode, and skin mode installs pendingSkin. Other modes, or
    /// skin mode with nothing pending, just close the overlay.
    /// </summary>
    private async void DialogAction_Click(object s, RoutedEventArgs e)
    {
        if (!signedIn) { ShowLogin(); return; }
        if (dialogMode == "profile")
        {
            // Profile edits are local; outside demo mode the button does nothing.
            if (!demoMode) return;
            if (!Regex.IsMatch(NameInput.Text, "^[A-Za-z0-9_]{3,16}$"))
            {
                DialogText.Text = "Используй от 3 до 16 символов: латинские буквы, цифры и подчёркивание.";
                return;
            }
            ProfileName.Text = NameInput.Text;
            signedIn = true;
            // Premium is checked before pro, so it wins if both are checked.
            rank = RankPremium.IsChecked == true ? "premium" : RankPro.IsChecked == true ? "pro" : "player";
            UpdateAccountView();
            ExitButton.Visibility = Visibility.Visible;
        }
        if (dialogMode == "skin" && pendingSkin != null)
        {
            if (skinBusy) return;
            int generation = sessionGeneration;
            skinBusy = true;
            // The whole dialog is disabled during the upload, and skinBusy blocks every way of
            // closing the overlay.
            DialogShell.IsEnabled = false;
            DialogAction.Content = "Сохраняем…";
            try
            {
                if (!demoMode)
                {
                    // The skin is uploaded and then read back, so the view shows what the server
                    // now stores.
                    UserProfile user = await api.UploadSkinAsync(pendingSkin, SkinPreview.Slim);
                    var skin = await api.GetSkinAsync();
                    if (generation != sessionGeneration) return;
                    ApplySkin(skin);
                    ApplyAccount(user);
                }
                else
                {
                    using (var memory = new MemoryStream(pendingSkin)) Character.LoadSkin(memory);
                    Character.SetSlim(SkinPreview.Slim);
                    ProfileFace.Source = Character.FaceBitmap;
                }
                // Cleared only on success; after an error pendingSkin is kept so Install can be
                // pressed again.
                pendingSkin = null;
            }
            catch (ApiException error) when (error.Status == HttpStatusCode.Unauthorized)
            {
                // An expired session signs the user out. The early return skips the overlay code
                // below.
                if (generation == sessionGeneration) { ClearAccount(); ShowLoginError("Сессия завершилась. Войди снова."); }
                return;
            }
            catch (Exception error) when (error is ApiException || IsConnectionError(error))
            {
                // Other errors stay in the open dialog as text, so the user can retry.
                if (generation == sessionGeneration) DialogText.Text = RequestError(error);
                return;
            }
            finally { skinBusy = false; DialogShell.IsEnabled = true; DialogAction.Content = "Установить скин"; }
        }
        Overlay.Visibility = Visibility.Collapsed;
    }

    private async void Play_Click(object s, RoutedEventArgs e)
    {
        // Play acts as a toggle. A signed-out click opens login, clicks are ignored while the game
        // runs, and a second click during preparation cancels it.
        if (!signedIn) { Profile_Click(s, e); return; }
        if (gameProcess != null) return;
        if (launchCancellation != null) { launchCancellation.Cancel(); return; }
        // In demo mode a click while the timer runs stops the preview and resets the button.
        if (timer.IsEnabled) { timer.Stop(); ResetLaunch(); return; }
        // Demo mode only animates progress through Tick; nothing is downloaded or started.
        if (demoMode)
        {
            ProgressPanel.Visibility = Visibility.Visible;
            LaunchProgress.Value = 0;
            PercentLabel.Text = "0%";
            ProgressLabel.Text = "Подготовка сборки";
            ProgressDetail.Text = "Предпросмотр";
            SetLaunchAction(true, "Остановить");
            timer.Start();
            return;
        }
        // The real launch refreshes the profile, fetches the manifest, prepares files in the
        // background, opens a game session, builds and starts the process, and waits for it to
        // exit. Cancellation is checked between steps and ends in an OperationCanceledException,
        // which is only logged.
        var cancellation = new CancellationTokenSource();
        launchCancellation = cancellation;
        LauncherLog.Event("game.prepare_start");
        int generation = sessionGeneration;
        GameSession session = null;
        PreparedGame prepared = null;
        // hidden records that the window was hidden for close-after-launch. refreshFailed keeps
        // the refresh's own message on screen.
        bool hidden = false, refreshFailed = false;
        try
        {
            // A failed refresh has already shown its own message (session expired or no
            // connection), so the launch stops without another one, and the final reset leaves
            // that message in place. A refresh already in flight is not waited for.
            if (!refreshBusy && !await RefreshAccountAsync()) { refreshFailed = true; return; }
            ProgressPanel.Visibility = Visibility.Visible;
            SetLaunchAction(true, "Остановить");
            ProgressLabel.Text = "Проверяем обновления";
            ProgressDetail.Text = "Minecraft 1.21.1 · NeoForge";
            GameManifest manifest = await api.GetManifestAsync();
            cancellation.Token.ThrowIfCancellationRequested();
            // Progress<T> captures the UI thread's context here, so this callback runs on the UI
            // thread even though preparation runs in Task.Run. Updates after sign-out or cancel
            // are ignored.
            var progress = new Progress<LaunchProgress>(p =>
            {
                if (generation != sessionGeneration || cancellation.IsCancellationRequested) return;
                ProgressLabel.Text = p.Title;
                LaunchProgress.Value = p.Percent;
                // Shows whole percents only: 42.7 becomes "42%", and zero shows nothing.
                PercentLabel.Text = p.Percent > 0 ? ((int)p.Percent) + "%" : "";
            });
            // Preparation runs on the thread pool so the window stays responsive.
            prepared = await Task.Run(() => GameLauncher.PrepareAsync(manifest, progress, cancellation.Token, api));
            cancellation.Token.ThrowIfCancellationRequested();
            ProgressLabel.Text = "Входим в Oven";
            session = await api.CreateGameSessionAsync(manifest.Id);
            byte[] authlibMetadata = await api.GetAuthMetadataAsync();
            cancellation.Token.ThrowIfCancellationRequested();
            // Manual memory is the slider in GB, truncated before scaling: 6.7 becomes 6 and then
            // 6144 MB.
            int ramMb = MemoryAuto.IsChecked == true ? GameLauncher.AutomaticRamMb() : ((int)MemorySlider.Value * 1024);
            gameProcess = await GameLauncher.BuildAsync(prepared, session, authlibMetadata, ramMb, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // The guard from StartPrivate is disposed when the try block ends, either after the
            // game exits or on an error.
            using var gameGuard = GameLauncher.StartPrivate(gameProcess);
            SetLaunchAction(false, "В игре");
            PlayButton.IsEnabled = false;
            ProgressLabel.Text = "Игра запущена";
            LaunchProgress.Value = 100;
            PercentLabel.Text = "";
            // With close-after-launch checked, the window hides while the game runs, and the
            // finally block closes it afterwards.
            if (CloseAfterLaunch.IsChecked == true)
            {
                Hide();
                hidden = true;
            }
            // Waits on a pool thread so the UI thread is not blocked for the whole game session.
            await Task.Run(() => gameProcess.WaitForExit());
            LauncherLog.Event("game.exit", value: gameProcess.ExitCode);
            // A non-zero exit code brings back a hidden window and shows an error dialog, unless
            // the session changed in the meantime.
            if (gameProcess.ExitCode != 0 && generation == sessionGeneration)
            {
                if (hidden) { Show(); hidden = false; }
                ShowDialog("about", "Игра завершилась с ошибкой", "Проверь совместимость модов и доступную память. Диагностика Minecraft находится в папке игры: logs/latest.log.");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelling is the user's own choice, so nothing is shown.
            LauncherLog.Event("game.cancelled");
        }
        catch (Exception error)
        {
            LauncherLog.Event("game.start_failed", error);
            // API and invalid-data errors carry messages meant for the user; everything else gets
            // a generic message.
            if (generation == sessionGeneration)
                ShowDialog("about", "Не удалось запустить игру", error is ApiException or InvalidDataException ? error.Message : "Не удалось подготовить или запустить сборку. Проверь подключение и повтори попытку.");
        }
        finally
        {
            // A game session that was created is revoked on every exit path. Errors during
            // revocation are swallowed so cleanup continues, and the token is cleared either way.
            if (session != null)
            {
                try { await api.RevokeGameAsync(session.Token); }
                catch { }
                session.Token = null;
            }
            gameProcess?.Dispose();
            gameProcess = null;
            prepared?.Dispose();
            // Clearing launchCancellation lets the next Play click start a new launch.
            launchCancellation = null;
            cancellation.Dispose();
            // The UI is reset only in the same session; after a sign-out, ClearAccount has already
            // reset it.
            if (generation == sessionGeneration)
            {
                UpdateAccountView();
                if (!refreshFailed) ResetLaunch();
            }
            // A launcher hidden during play closes when the game ends rather than reappearing.
            if (hidden) Close();
        }
    }

    private void SetLaunchAction(bool loading, string label)
    {
        // The label, icon, tooltip and accessible name change together. The tooltip depends on
        // PlayButton.IsEnabled at the time of the call.
        PlayLabel.Text = label;
        LaunchIcon.Data = (Geometry)FindResource(loading ? "LaunchStopIcon" : "LaunchPlayIcon");
        PlayButton.ToolTip = !PlayButton.IsEnabled ? "Войди в аккаунт" : loading ? "Остановить подготовку" : "Запустить игру";
        AutomationProperties.SetName(PlayButton, label);
    }

    /// <summary>
    /// Puts the button back to its idle Play state and hides the progress panel.
    /// </summary>
    private void ResetLaunch() { SetLaunchAction(false, "Играть"); ProgressPanel.Visibility = Visibility.Collapsed; }

    private void Tick(object s, EventArgs e)
    {
        // Each demo tick adds one percent. The label changes by range: below 30, from 30 to 74,
        // then 75 and up. At 100 the timer stops and the button offers another run.
        LaunchProgress.Value += 1;
        PercentLabel.Text = ((int)LaunchProgress.Value) + "%";
        ProgressLabel.Text = LaunchProgress.Value < 30 ? "Проверяем файлы сборки…" : LaunchProgress.Value < 75 ? "Собираем всё для приключения…" : "Почти дома…";
        if (LaunchProgress.Value >= 100)
        {
            timer.Stop();
            SetLaunchAction(false, "Ещё раз");
            ProgressLabel.Text = "Всё готово. Увидимся в Oven!";
            ProgressDetail.Text = "Предпросмотр завершён";
        }
    }
}
