/*
 * Builds a WPF launcher window from an embedded XAML resource and wires its named controls to
 * sign-in, account settings, game library, install, link and play actions. A sign-in or restored
 * session leads to LoadLibrary, which fetches the catalog, keeps or picks a selected game, shows
 * it through Render and then auto-installs it through EnsureInstalled. Play reloads the library,
 * may stop to ask about linking an existing player, installs if needed, then requests a launch
 * token and starts the game. The busy flag, set through SetBusy, is the shared gate: each action
 * returns early while it is set. Exceptions from the handlers go to Error, which turns them into
 * status messages and returns to login on a 401.
 */
namespace ZenreLia;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

public class Launcher
{
    private readonly Window window;
    private readonly Api api = new();
    private readonly Installer installer;
    /// <summary>
    /// Reloads the library every three minutes once started; the Tick handler skips a run while
    /// signed out, busy or in settings.
    /// </summary>
    private readonly DispatcherTimer poll = new();
    private Game? selected;
    /// <summary>
    /// registering switches the form between signing in and creating an account and is passed to
    /// api.SignIn; allowNewPlayer hides the link prompt until Login or another game click resets
    /// it.
    /// </summary>
    private bool registering, busy, allowNewPlayer;
    /// <summary>
    /// Non-null only while EnsureInstalled runs; the Cancel button and a refused window close
    /// cancel it, and SetBusy shows Cancel only while it exists.
    /// </summary>
    private CancellationTokenSource? update;

    public Launcher()
    {
        // The null-forgiving operator treats the window resource as required, while the logo below
        // is optional and skipped when absent.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Window.xaml")!;
        window = (Window)System.Windows.Markup.XamlReader.Load(stream);
        installer = new Installer(api);

        using var logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo.png");
        if (logo is not null)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = logo;
            // OnLoad makes EndInit read the whole stream, so the image stays usable after the
            // using block disposes it; Freeze then makes it immutable.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            Find<Image>("GameLogo").Source = image;
        }

        window.Icon = MakeIcon();
        Click("RegisterButton", () =>
        {
            // The same handler toggles both ways; each label below is picked from the new value.
            registering = !registering;
            Show("UsernameRow", registering);
            Text("LoginHeading", registering ? "Créer un compte" : "Bienvenue");
            Text("LoginCaption", registering ? "Un compte pour tous tes jeux." : "Connecte-toi à ZenreLia.");
            Find<Button>("SignInButton").Content = registering ? "CRÉER MON COMPTE" : "SE CONNECTER";
            Find<Button>("RegisterButton").Content = registering ? "J'ai déjà un compte" : "Créer un compte";
            Animate("LoginPanel");
            return Task.FromResult(0);
        });
        Click("SignInButton", SignIn);
        // Enter in the password box signs in like the button; since this handler bypasses Click,
        // it catches and reports its own errors.
        Find<PasswordBox>("PasswordInput").KeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Return && !busy)
                try { await SignIn(); } catch (Exception ex) { Error(ex); }
        };
        Click("PlayButton", Play);
        Click("RefreshButton", LoadLibrary);
        // Only signals the token; EnsureInstalled reports the cancel and does the cleanup.
        Click("CancelButton", () => { update?.Cancel(); return Task.FromResult(0); });
        Click("FolderButton", () =>
        {
            if (selected is not null)
            {
                // Creating the folder first lets Explorer open it even before anything is
                // installed.
                Directory.CreateDirectory(installer.DirectoryFor(selected));
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{installer.DirectoryFor(selected)}\"") { UseShellExecute = true });
            }
            return Task.FromResult(0);
        });
        Click("LinkButton", Link);
        // Play and Render then skip the link check for the selected game.
        Click("NewPlayerButton", () => { allowNewPlayer = true; Show("LinkPanel", false); Status("Un nouveau joueur FLO sera créé au prochain lancement."); return Task.FromResult(0); });
        // Login runs in finally, so the form returns even if Logout throws; that exception still
        // reaches Error through Click.
        Click("LogoutButton", async () => { if (busy) return; SetBusy(true); try { await api.Logout(); } finally { SetBusy(false); Login(); } });
        Click("AccountButton", () =>
        {
            if (busy) return Task.FromResult(0);
            Show("LibraryPanel", false); Show("SettingsPanel", true);
            // The null-forgiving operator assumes a signed-in session.
            Text("AccountEmail", api.Current!.account.email);
            Animate("SettingsPanel");
            return Task.FromResult(0);
        });
        Click("BackButton", () => { Show("SettingsPanel", false); Show("LibraryPanel", true); Animate("LibraryPanel"); return Task.FromResult(0); });
        Click("SavePasswordButton", async () =>
        {
            if (busy) return;
            SetBusy(true);
            try
            {
                // The result is discarded; success drops the session and forces a new sign-in,
                // while a failure goes to Error and leaves the panel open.
                _ = await api.Request<object>("/v1/auth/password", new
                {
                    currentPassword = Find<PasswordBox>("OldPasswordInput").Password,
                    newPassword = Find<PasswordBox>("NewPasswordInput").Password,
                });
                api.Forget();
                Login();
                Status("Mot de passe modifié. Reconnecte-toi.");
            }
            finally
            {
                // Both fields are cleared whether the change succeeded or threw.
                Find<PasswordBox>("OldPasswordInput").Clear();
                Find<PasswordBox>("NewPasswordInput").Clear();
                SetBusy(false);
            }
        });

        poll.Interval = TimeSpan.FromMinutes(3);
        // Skipping while settings are visible matters because LoadLibrary hides SettingsPanel and
        // would pull the user out of it.
        poll.Tick += async (_, _) => { if (api.Current is not null && !busy && Find<FrameworkElement>("SettingsPanel").Visibility != Visibility.Visible) try { await LoadLibrary(); } catch (Exception ex) { Error(ex); } };
        // While busy, closing is refused and any download is cancelled; the user closes again once
        // busy clears.
        window.Closing += (_, e) => { if (busy) { update?.Cancel(); e.Cancel = true; Status("Annulation en cours. Tu pourras fermer le launcher ensuite."); } };
        window.Closed += (_, _) => { poll.Stop(); api.Dispose(); };
        // Restores a saved session on first show; the timer starts only after this attempt,
        // whatever its outcome.
        window.Loaded += async (_, _) =>
        {
            SetBusy(true);
            Status("Chargement de la session…");
            try
            {
                // Busy must be cleared before LoadLibrary, which returns at once while busy.
                if (await api.Restore()) { SetBusy(false); await LoadLibrary(); }
                else Login();
            }
            catch (Exception ex) { Login(); Error(ex); }
            finally { SetBusy(false); poll.Start(); }
        };
    }

    public Window Window => window;

    /// <summary>
    /// Draws a 64 by 64 rounded square with a white letter, renders it to a bitmap at 96 DPI and
    /// freezes it for use as the window icon.
    /// </summary>
    private BitmapSource MakeIcon()
    {
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(9, 111, 231)), null, new Rect(0, 0, 64, 64), 15, 15);
            ctx.DrawText(new FormattedText("R", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 45, Brushes.White, 1), new Point(16, 3));
        }
        var bitmap = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Returns null when no element has that name or it is of another type.
    /// </summary>
    private T? Find<T>(string name) where T : class => window.FindName(name) as T;
    private void Text(string name, string text) => Find<TextBlock>(name).Text = text;
    private void Show(string name, bool value) => Find<FrameworkElement>(name).Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    private void Status(string message, bool error = false)
    {
        Text("Status", message);
        Find<TextBlock>("Status").Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(error ? "#FFB188" : "#92A6C1")!);
    }

    /// <summary>
    /// Every button action routed here has its exceptions sent to Error instead of escaping the
    /// async event handler.
    /// </summary>
    private void Click(string name, Func<Task> action)
    {
        Find<Button>(name).Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex) { Error(ex); }
        };
    }

    /// <summary>
    /// Order matters: PlayButton is set again after the loop so it stays disabled when no game is
    /// selected, and Cancel shows only while busy with an install running.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        foreach (var n in new[] { "SignInButton", "RegisterButton", "PlayButton", "RefreshButton", "LogoutButton", "AccountButton", "LinkButton", "NewPlayerButton", "SavePasswordButton" }) Find<Button>(n).IsEnabled = !value;
        Find<Panel>("GamesList").IsEnabled = !value;
        Find<Button>("PlayButton").IsEnabled = !value && selected is not null;
        Show("CancelButton", value && update is not null);
    }

    /// <summary>
    /// Clears the selection and the new-player choice so the next session starts fresh.
    /// </summary>
    private void Login()
    {
        Show("LoginPanel", true); Show("AccountBar", false); Show("LibraryPanel", false); Show("SettingsPanel", false);
        selected = null; allowNewPlayer = false;
        Status("Connexion sécurisée · ZenreLia");
        Animate("LoginPanel");
    }

    private void Animate(string panel) => Find<FrameworkElement>(panel).BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

    /// <summary>
    /// LoadLibrary runs only if sign-in did not throw, and after finally has cleared busy, since it
    /// returns early while busy.
    /// </summary>
    private async Task SignIn()
    {
        if (busy) return;
        SetBusy(true);
        Status("Connexion en cours…");
        try
        {
            // Email and username are trimmed but the password is sent as typed; an indeterminate
            // checkbox counts as unchecked.
            await api.SignIn(Find<TextBox>("EmailInput").Text.Trim(), Find<PasswordBox>("PasswordInput").Password, Find<TextBox>("UsernameInput").Text.Trim(), registering, Find<CheckBox>("RememberInput").IsChecked == true);
        }
        finally
        {
            Find<PasswordBox>("PasswordInput").Clear();
            SetBusy(false);
        }
        await LoadLibrary();
    }

    /// <summary>
    /// Fetches the catalog, switches to the library view, rebuilds one button per game and keeps
    /// the previous selection by gameId when it still exists.
    /// </summary>
    private async Task LoadLibrary()
    {
        if (busy || api.Current is null) return;
        SetBusy(true);
        try
        {
            Status("Actualisation de la bibliothèque…");
            var catalog = await api.Request<Catalog>("/v1/games");
            Show("LoginPanel", false); Show("LibraryPanel", true); Show("SettingsPanel", false); Show("AccountBar", true);
            Text("AccountName", api.Current.account.username);
            var list = Find<StackPanel>("GamesList");
            list.Children.Clear();
            var previous = selected is null ? null : selected.gameId;
            // Example: previous "b" with games [a, b] keeps b; if b is gone it falls back to a; an
            // empty catalog gives null.
            selected = catalog.games.FirstOrDefault(g => g.gameId == previous) ?? catalog.games.FirstOrDefault();
            foreach (var game in catalog.games)
            {
                var b = new Button { Content = game.title, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(12, 14, 12, 14), HorizontalContentAlignment = HorizontalAlignment.Left };
                // Ignored while busy; picking a game resets allowNewPlayer, then Recover, Render
                // and an install attempt run, with errors caught here since this is not wired
                // through Click.
                b.Click += async (_, _) => { if (busy) return; selected = game; allowNewPlayer = false; try { installer.Recover(selected); Render(); await EnsureInstalled(); } catch (Exception ex) { Error(ex); } };
                list.Children.Add(b);
            }
            // The return skips the auto-install below, while finally still clears busy and SetBusy
            // leaves PlayButton disabled because nothing is selected.
            if (selected is null) { Text("GameTitle", "La bibliothèque arrive bientôt."); Find<Button>("PlayButton").IsEnabled = false; Status("Aucun jeu publié."); return; }
            installer.Recover(selected);
            Render();
            Status("Bibliothèque à jour.");
        }
        finally { SetBusy(false); }
        // Runs after busy clears, and is skipped while Installer.Running reports the selected
        // game's executable as running.
        if (selected is not null && !Installer.Running(installer.Executable(selected))) await EnsureInstalled();
    }

    private void Render()
    {
        if (selected is null) return;
        Text("GameTitle", selected.title);
        Text("GameDescription", selected.description);
        // Example: a size of 157286400 divided by 1048576 gives 150, shown as "150 Mo".
        Text("VersionText", $"VERSION {selected.version} · {(selected.size / 1048576.0):0} Mo");
        bool current = installer.Current(selected);
        Find<Button>("PlayButton").Content = current ? "JOUER" : "INSTALLER";
        Find<ProgressBar>("DownloadProgress").Value = current ? 1 : 0;
        // Three cases: current, executable present but out of date (update available), or no
        // executable yet (fresh install).
        Text("ProgressText", current ? "Prêt à jouer" : File.Exists(installer.Executable(selected)) ? "Une mise à jour est disponible." : "Installation automatique du jeu.");
        // Same condition Play checks before launching: not linked, new player not chosen, and an
        // existing token found.
        Show("LinkPanel", !selected.linked && !allowNewPlayer && installer.ExistingToken(selected) is not null);
        Show("GameLogo", selected.gameId == "flo");
    }

    /// <summary>
    /// Does nothing when no game is selected, while busy, or when the install is already current.
    /// </summary>
    private async Task EnsureInstalled()
    {
        if (selected is null || busy || installer.Current(selected)) return;
        SetBusy(true);
        update = new CancellationTokenSource();
        // SetBusy ran before update was assigned and so hid Cancel; it is shown explicitly here.
        Find<Button>("CancelButton").Visibility = Visibility.Visible;
        try
        {
            // A Progress created on the UI thread posts its callbacks back there, so this handler
            // can update controls directly.
            IProgress<UpdateProgress> progress = new Progress<UpdateProgress>(p => { Text("ProgressText", p.text); Find<ProgressBar>("DownloadProgress").Value = p.fraction; });
            await installer.Install(selected, progress, update.Token);
            Status("Jeu mis à jour.");
        }
        // Only the user's own cancel, from the button or the closing window, is reported here, so it
        // reaches no caller; any other cancellation, such as a timeout, goes on to Error.
        catch (OperationCanceledException) when (update.IsCancellationRequested) { Status("Téléchargement annulé."); }
        finally
        {
            // update is cleared before SetBusy so Cancel hides; Render refreshes the labels
            // whether the install finished, failed or was cancelled.
            update.Dispose(); update = null;
            SetBusy(false); Render();
        }
    }

    /// <summary>
    /// Sends the game's existing token to the launch endpoint; on success the game is marked linked
    /// locally and the prompt hides.
    /// </summary>
    private async Task Link()
    {
        if (busy || selected is null) return;
        string? token = installer.ExistingToken(selected);
        if (token is null) { Status("Aucun token FLO actuel trouvé."); return; }
        SetBusy(true);
        try
        {
            Status("Association du joueur actuel…");
            await api.Request<Launch>($"/v1/games/{selected.gameId}/launch", new { token });
            selected.linked = true;
            Show("LinkPanel", false);
            Status("Joueur FLO associé. Sa progression et son token sont conservés.");
        }
        finally { SetBusy(false); }
    }

    private async Task Play()
    {
        if (busy || selected is null) return;
        // The reload may replace or clear the selection, hence the second null check.
        await LoadLibrary();
        if (selected is null) return;
        if (!selected.linked && !allowNewPlayer && installer.ExistingToken(selected) is not null)
        {
            Show("LinkPanel", true);
            Status("Associe ton joueur actuel ou choisis d'en créer un nouveau.");
            return;
        }
        await EnsureInstalled();
        // A cancelled install leaves the game out of date, so nothing is launched.
        if (!installer.Current(selected)) return;
        SetBusy(true);
        try
        {
            Status("Préparation du jeu…");
            // An empty body is sent here, unlike Link, which sends the existing token.
            var launch = await api.Request<Launch>($"/v1/games/{selected.gameId}/launch", new { });
            // Marking linked keeps the link prompt hidden for this game afterwards.
            selected.linked = true;
            installer.Start(selected, launch.token);
            Status($"Jeu lancé · {launch.username}");
        }
        finally { SetBusy(false); Render(); }
    }

    /// <summary>
    /// Maps exception types to user-facing status messages, checked in order, all shown in the
    /// error style.
    /// </summary>
    private void Error(Exception ex)
    {
        // User cancellations are caught earlier by EnsureInstalled; a TaskCanceledException that gets
        // here is treated as a connection problem.
        if (ex is HttpRequestException || ex is TaskCanceledException) Status("Connexion indisponible. Vérifie Internet puis réessaie.", true);
        else if (ex is ApiError error)
        {
            Status(error.Message, true);
            // A 401 also drops the stored session and returns to the login form.
            if (error.Status == 401) { api.Forget(); Login(); }
        }
        else if (ex is IOException || ex is UnauthorizedAccessException) Status("Accès aux fichiers impossible. Ferme le jeu ou vérifie le dossier.", true);
        else Status(ex.Message.Length > 180 ? "Une erreur est survenue. Réessaie." : ex.Message, true);
    }
}
