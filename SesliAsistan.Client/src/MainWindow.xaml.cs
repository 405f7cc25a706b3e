/*
 * Hosts the chat window over a MainViewModel: it keeps the message list scrolled to the newest
 * text, maps Enter and Escape to send and cancel, and saves and restores the window's position and
 * size in settings. The view model raises TanitimGosterilsin to ask for the intro window. That
 * request is held back while the window is minimized and shown later from StateChanged. The
 * settings dialog works on a clone of the settings and applies the result only when confirmed. The
 * dialog can also request sign-out, which starts the program again and shuts this one down.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SesliAsistan.Client.Services;
using SesliAsistan.Client.ViewModels;

namespace SesliAsistan.Client;

public partial class MainWindow : Window
{
    /// Bağlantı kurulunca telefon eşleşmesinin başlatılıp başlatılmayacağını
    /// görünüm modeline iletir.
    public MainWindow(bool telefonuBagla) : this()
    {
        // Chains to the parameterless constructor, so the view model already exists and its
        // handlers are attached.
        _viewModel.BaglanincaTelefonuBagla = telefonuBagla;
    }

    private readonly MainViewModel _viewModel = new();
    /// <summary>
    /// Holds the ucretsiz value of an intro deferred while minimized; null means no intro is
    /// pending.
    /// </summary>
    private bool? _bekleyenTanitim;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        _viewModel.Messages.CollectionChanged += OnMessagesChanged;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Requests from the view model count as first-launch intros, so they are deferred while
        // minimized and reported back through TanitimGosterildi.
        _viewModel.TanitimGosterilsin += ucretsiz => TanitimiGoster(ucretsiz: ucretsiz, ilkAcilis: true);

        StateChanged += (_, _) =>
        {
            // The first restore from minimized shows a pending intro once and clears it.
            if (WindowState != WindowState.Minimized && _bekleyenTanitim is { } ucretsiz)
            {
                _bekleyenTanitim = null;
                TanitimiGoster(ucretsiz: ucretsiz, ilkAcilis: true);
            }
        };

        Loaded += (_, _) =>
        {
            RestoreWindowBounds();
            _viewModel.ApplySettings();
            // Without a token, the settings dialog opens right after loading.
            if (string.IsNullOrWhiteSpace(_viewModel.Settings.Token))
            {
                OpenSettings();
            }
            InputBox.Focus();
        };
        // Bounds are saved in Closing, while the window still has its final size.
        Closing += (_, _) => SaveWindowBounds();
        Closed += (_, _) => _viewModel.Dispose();
    }

    /// Kaydedilmiş pencere konumunu ve boyutunu geri yükler.
    private void RestoreWindowBounds()
    {
        var s = _viewModel.Settings;
        // A missing size, or one of 300 or less, leaves the default layout untouched. The `is not
        // > 300` pattern is also true for null.
        if (s.WindowWidth is not > 300 || s.WindowHeight is not > 300)
            return;
        var x = s.WindowLeft ?? Left;
        var y = s.WindowTop ?? Top;
        // Artık takılı olmayan ekran koordinatına geri dönmeyelim
        var ekranIcinde = x + 100 < SystemParameters.VirtualScreenWidth &&
                          y + 100 < SystemParameters.VirtualScreenHeight &&
                          x > -s.WindowWidth!.Value + 100 && y > -50;
        // Example: with a saved WindowLeft of 2000 on a 1920-wide virtual screen, 2100 is not
        // below 1920, so the position is skipped and only the size is restored.
        if (ekranIcinde)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = x;
            Top = y;
        }
        // The size is restored even when the position is rejected; the earlier check guarantees
        // both values are present.
        Width = s.WindowWidth!.Value;
        Height = s.WindowHeight!.Value;
    }

    private void SaveWindowBounds()
    {
        // A maximized or minimized window keeps the last normal bounds instead of saving its
        // current ones.
        if (WindowState != WindowState.Normal)
            return;
        var s = _viewModel.Settings;
        s.WindowLeft = Left;
        s.WindowTop = Top;
        s.WindowWidth = Width;
        s.WindowHeight = Height;
        // A failed save is ignored, so closing is not interrupted.
        try { s.Save(); } catch { }
    }

    private void Speak_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ChatMessage message })
            _viewModel.SesliOku(message);
    }

    /// ContextMenu balon üzerinde açılır; PlacementTarget üzerinden mesajı bul.
    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        ChatMessage? message = null;
        if (sender is MenuItem mi)
        {
            message = mi.DataContext as ChatMessage;
            if (message is null && mi.Parent is ContextMenu cm && cm.PlacementTarget is FrameworkElement fe)
                message = fe.DataContext as ChatMessage;
        }
        // Empty text is not copied, so the clipboard keeps its previous content.
        if (message is not null && !string.IsNullOrEmpty(message.Text))
            Clipboard.SetText(message.Text);
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // For Reset, NewItems is null, so the list only scrolls. For Add, each new message also
        // scrolls the list whenever its Text changes.
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)
        {
            if (e.NewItems is not null)
            {
                foreach (ChatMessage m in e.NewItems)
                {
                    m.PropertyChanged += (_, args) =>
                    {
                        if (args.PropertyName == nameof(ChatMessage.Text))
                            ScrollToEnd();
                    };
                }
            }
            ScrollToEnd();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsBusy))
        {
            SendButton.Visibility = _viewModel.IsBusy ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Queued on the dispatcher rather than run inline, so the scroll runs after the current change
    /// handler returns.
    /// </summary>
    private void ScrollToEnd() => Dispatcher.BeginInvoke(ChatScroll.ScrollToEnd);

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is marked handled and sends when the command allows it; Shift+Enter is left to the
        // text box.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            if (_viewModel.SendCommand.CanExecute(null))
                _viewModel.SendCommand.Execute(null);
        }
        else if (e.Key == Key.Escape && _viewModel.CancelCommand.CanExecute(null))
        {
            _viewModel.CancelCommand.Execute(null);
        }
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    /// Pencere simge durumundayken ilk açılış tanıtımı, pencere geri
    /// gelene kadar bekletilir.
    private void TanitimiGoster(bool ucretsiz, bool ilkAcilis)
    {
        // Only first-launch intros are deferred. One opened from settings is shown even when
        // minimized.
        if (ilkAcilis && WindowState == WindowState.Minimized)
        {
            _bekleyenTanitim = ucretsiz;
            return;
        }

        // Sunucu kararı geldiğinde oluşturucu henüz çalışıyor olabilir
        Dispatcher.BeginInvoke(() =>
        {
            // Shown modally. TanitimGosterildi is called only after the window closes, and only
            // for first-launch intros.
            new TanitimPenceresi(ucretsiz) { Owner = this }.ShowDialog();
            if (ilkAcilis)
                _viewModel.TanitimGosterildi();
        });
    }

    private void OpenSettings()
    {
        // The dialog edits a clone, so cancelling leaves the live settings unchanged.
        var dialog = new SettingsWindow(_viewModel.Settings.Clone())
        {
            Owner = this,
            TanitimiAc = () => TanitimiGoster(ucretsiz: !_viewModel.AsistanAcik, ilkAcilis: false)
        };
        if (dialog.ShowDialog() == true)
        {
            _viewModel.ApplySettings(dialog.Result);
        }
        else if (dialog.CikisIstendi)
        {
            HesaptanCik();
        }
    }

    /// Hesaptan çıkar ve uygulamayı yeniden başlatır; yeniden başlatılamazsa
    /// kullanıcıya bilgi verilir.
    private void HesaptanCik()
    {
        // Sign-out happens before the restart. If starting the new process fails, a message says
        // the login screen will appear on the next launch.
        WindowsKurulumu.HesaptanCik(_viewModel.Settings);
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, Arguments = "--yeniden" });
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Hesaptan çıkıldı. Uygulamayı yeniden açınca giriş ekranı gelecek.",
                "Hesaptan çık", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Shutdown runs whether or not the new process started.
        Application.Current.Shutdown();
    }
}
