/*
 * Runs the main chat window. It links a WebSocket client, a recorder, a push-to-talk monitor, an
 * SSH tunnel, Whisper and Vosk speech recognition, speech output and an updater to bindable
 * properties and commands. Component events are moved onto the UI thread through OnUi before they
 * touch Messages, status text or busy flags. ApplySettings must run to configure the components
 * and start the connection, and the send and microphone commands stay disabled until OnConnected
 * sets IsConnected. A voice turn goes StartListening, then StopListeningAsync (transcribe, apply
 * the dictionary, optionally correct), then InputText, then SendTextAsync. Replies stream back
 * through OnDelta and OnDone, matched on the active request id, while power commands, account
 * state and updates arrive on the same socket.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using SesliAsistan.Ajan.Guncelleme;
using SesliAsistan.Client.Services;
using SesliAsistan.Protocol;
using SesliAsistan.Protocol.Speech;

namespace SesliAsistan.Client.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    readonly WsClient _ws = new();
    readonly AudioRecorder _recorder = new();
    readonly PttMonitor _ptt = new();
    readonly SshTunnel _ssh = new();
    readonly WhisperHost _whisperHost = new();
    readonly SpeechOutput _tts = new();
    readonly WindowsGuncelleyici _guncelleyici = new();
    /// <summary>
    /// Ticks every hour on the dispatcher thread and asks the server for an update only while
    /// connected; the returned task is discarded.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _guncellemeSaati = new() { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// The long timeout serves full-recording transcriptions by the WhisperClient that
    /// ApplySettings builds on this client.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>
    /// Null when SttMode is "Server"; StopListeningAsync then sends the recording over the socket
    /// instead.
    /// </summary>
    WhisperClient? _whisper;
    /// <summary>
    /// Stays null unless a preview server answers or is started; PreviewLoopAsync works on its own
    /// copy of this reference.
    /// </summary>
    WhisperClient? _whisperPreview;
    readonly WhisperHost _previewHost = new();

    readonly OfisSozlugu _sozluk = new(null);

    readonly VoskTanima _vosk = new();
    /// <summary>
    /// Short timeout for the repeated preview requests made while recording.
    /// </summary>
    readonly HttpClient _previewHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Cancels the running Whisper preview loop; StartListening cancels the old source and replaces
    /// it on every start.
    /// </summary>
    CancellationTokenSource? _previewCts;
    string _previewText = string.Empty;

    /// <summary>
    /// _streaming is the assistant bubble being filled, _eylemler the action list for the same
    /// turn, and _activeRequestId filters incoming deltas; FinishStreaming clears all three
    /// together.
    /// </summary>
    ChatMessage? _streaming;
    ChatMessage? _eylemler;
    string? _activeRequestId;

    string _inputText = string.Empty;
    string _statusText = "Bağlanıyor…";
    Brush _statusBrush = Brushes.Gray;
    string _serverInfo = string.Empty;
    string _headerHint = string.Empty;
    string _micHint = string.Empty;
    /// <summary>
    /// False when the account is inactive; it gates the send and microphone commands.
    /// </summary>
    bool _asistanAcik = true;
    string? _planBandi;
    /// <summary>
    /// Holds only an absolute https URL, or null, which hides the upgrade button and disables its
    /// command.
    /// </summary>
    string? _satinAlmaAdresi;
    GuncellemePaketi? _hazirGuncelleme;
    /// <summary>
    /// Set while a power command is being handled, so a second command is rejected instead of
    /// starting another countdown.
    /// </summary>
    bool _kapatmaSuruyor;
    bool _isListening;
    bool _isTranscribing;
    bool _isBusy;
    bool _isConnected;
    double _micLevel;

    public MainViewModel()
    {
        Settings = ClientSettings.Load();

        // Each predicate is re-queried only when a property setter below calls
        // RaiseCanExecuteChanged on that command.
        SendCommand = new RelayCommand(() => _ = SendInputAsync(), () => IsConnected && AsistanAcik && !IsBusy && InputText.Trim().Length > 0);
        MicCommand = new RelayCommand(ToggleListening, () => IsConnected && AsistanAcik && !IsTranscribing);
        ProyaGecCommand = new RelayCommand(ProyaGec, () => _satinAlmaAdresi is not null);
        GuncelleCommand = new RelayCommand(SimdiGuncelle, () => _hazirGuncelleme is not null && !IsBusy && !IsListening);
        CancelCommand = new RelayCommand(() => _ = CancelAsync(), () => IsBusy);
        NewConversationCommand = new RelayCommand(() => _ = NewConversationAsync(), () => !IsBusy);
        TelefonBaglaCommand = new RelayCommand(() => _ = TelefonBaglaAsync(), () => IsConnected);

        // Socket events can fire off the UI thread, so each handler is wrapped in OnUi before it
        // changes bound state.
        _ws.Connected += welcome => OnUi(() => OnConnected(welcome));
        _ws.Disconnected += reason => OnUi(() => OnDisconnected(reason));
        _ws.DeltaReceived += delta => OnUi(() => OnDelta(delta));
        _ws.DoneReceived += done => OnUi(() => OnDone(done));
        _ws.ErrorReceived += error => OnUi(() => OnServerError(error));
        _ws.AracCalisti += (ozet, basarili) => OnUi(() => OnAracCalisti(ozet, basarili));
        _ws.TelefonPaketiGeldi += paket => OnUi(() => TelefonPaketiniGoster(paket));
        _ws.GucKomutuGeldi += komut => OnUi(() => _ = GucKomutunuIsleAsync(komut));
        // The update notice goes straight to the updater without OnUi; its Hazir event is the one
        // marshalled back, on the next line.
        _ws.GuncellemeBildirisiGeldi += zarf => _ = _guncelleyici.BildiriGeldiAsync(zarf);
        _ws.HesapDegisti += hesap => OnUi(() => HesabiGoster(hesap));
        _guncelleyici.Hazir += paket => OnUi(() => GuncellemeHazirOldu(paket));
        _guncellemeSaati.Tick += (_, _) => { if (IsConnected) _ws.GuncellemeSorAsync(); };
        _guncellemeSaati.Start();

        _recorder.LevelChanged += level => OnUi(() => MicLevel = level);
        // Raw PCM is passed to Vosk on the recorder's own thread; only the recognised text below
        // is marshalled, and it is ignored once listening has stopped.
        _recorder.PcmAvailable += (tampon, uzunluk) => _vosk.Besle(tampon, uzunluk);
        _vosk.MetinDegisti += metin => OnUi(() => { if (IsListening) PreviewText = metin; });
        _recorder.AutoStopped += () => OnUi(() => AddSystem($"Kayıt {Settings.MaxRecordSeconds} saniyeyi aştığı için durduruldu."));
        _ptt.Pressed += () => OnUi(OnPttPressed);
        _ptt.Released += () => OnUi(OnPttReleased);
        _ptt.StatusChanged += text => OnUi(() => MicHint = text);
        _ssh.StatusChanged += text => OnUi(() => AddSystem(text));
        _whisperHost.StatusChanged += text => OnUi(() => MicHint = text);
    }

    public ObservableCollection<ChatMessage> Messages { get; } = new();
    public ClientSettings Settings { get; private set; }

    public RelayCommand SendCommand { get; }
    public RelayCommand MicCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand NewConversationCommand { get; }
    public RelayCommand TelefonBaglaCommand { get; }
    public RelayCommand ProyaGecCommand { get; }
    public RelayCommand GuncelleCommand { get; }

    public bool AsistanAcik
    {
        get => _asistanAcik;
        // Set returns true only on a real change, so the commands are re-queried only when the
        // value flips.
        private set { if (Set(ref _asistanAcik, value)) { SendCommand.RaiseCanExecuteChanged(); MicCommand.RaiseCanExecuteChanged(); } }
    }

    public string? PlanBandi
    {
        get => _planBandi;
        // PlanBandiGorunur is derived from this value, so it needs its own notification.
        private set { if (Set(ref _planBandi, value)) OnPropertyChanged(nameof(PlanBandiGorunur)); }
    }

    public bool PlanBandiGorunur => PlanBandi is not null;
    public bool ProyaGecGorunur => _satinAlmaAdresi is not null;
    public bool GuncellemeHazir => _hazirGuncelleme is not null;
    /// <summary>
    /// For example a package whose Surum is "2.1" gives "Yeni sürüm hazır: 2.1"; with no package
    /// the text is empty.
    /// </summary>
    public string GuncellemeMetni => _hazirGuncelleme is { } paket ? $"Yeni sürüm hazır: {paket.Surum}" : string.Empty;

    public string InputText
    {
        get => _inputText;
        set { if (Set(ref _inputText, value)) SendCommand.RaiseCanExecuteChanged(); }
    }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public Brush StatusBrush { get => _statusBrush; private set => Set(ref _statusBrush, value); }
    public string ServerInfo { get => _serverInfo; private set => Set(ref _serverInfo, value); }
    public string HeaderHint { get => _headerHint; private set => Set(ref _headerHint, value); }
    public string MicHint { get => _micHint; private set => Set(ref _micHint, value); }
    public bool IsListening
    {
        get => _isListening;
        // MicGlyph and MicBrush are computed from IsListening, so both are notified when it
        // changes.
        private set { if (Set(ref _isListening, value)) { OnPropertyChanged(nameof(MicGlyph)); OnPropertyChanged(nameof(MicBrush)); } }
    }
    public bool IsTranscribing
    {
        get => _isTranscribing;
        private set { if (Set(ref _isTranscribing, value)) MicCommand.RaiseCanExecuteChanged(); }
    }
    public bool IsBusy
    {
        get => _isBusy;
        // Busy state affects four commands, so each one is told to re-query.
        private set { if (Set(ref _isBusy, value)) { SendCommand.RaiseCanExecuteChanged(); CancelCommand.RaiseCanExecuteChanged(); NewConversationCommand.RaiseCanExecuteChanged(); GuncelleCommand.RaiseCanExecuteChanged(); } }
    }
    public bool IsConnected
    {
        get => _isConnected;
        private set { if (Set(ref _isConnected, value)) { SendCommand.RaiseCanExecuteChanged(); MicCommand.RaiseCanExecuteChanged(); TelefonBaglaCommand.RaiseCanExecuteChanged(); } }
    }
    public double MicLevel { get => _micLevel; private set => Set(ref _micLevel, value); }
    public string PreviewText
    {
        get => _previewText;
        private set { if (Set(ref _previewText, value)) OnPropertyChanged(nameof(HasPreview)); }
    }
    public bool HasPreview => !string.IsNullOrWhiteSpace(PreviewText);
    public string MicGlyph => IsListening ? "\uE71A" : "\uE720";
    /// <summary>
    /// Both brushes are looked up in application resources on every read instead of being cached.
    /// </summary>
    public Brush MicBrush => IsListening
        ? (Brush)Application.Current.Resources["ListeningBrush"]
        : (Brush)Application.Current.Resources["AccentBrush"];

    /// <summary>
    /// The last voice result after the dictionary fix and any AI correction; it is set without a
    /// change notification.
    /// </summary>
    public string SonSesMetni { get; private set; } = string.Empty;

    /// <summary>
    /// Passing null reapplies the current settings without saving them; a new object is saved and
    /// announced first. The components are reconfigured before the socket is started.
    /// </summary>
    public void ApplySettings(ClientSettings? updated = null)
    {
        if (updated is not null)
        {
            Settings = updated;
            Settings.Save();
            OnPropertyChanged(nameof(Settings));
        }

        _ptt.Configure(Settings.PttKey, Settings.SerialPort, Settings.SerialBaud);
        _tts.SelectVoice(Settings.TtsVoice);
        WhisperModelSecici.Uygula(Settings);
        // Server mode leaves _whisper null, which later selects socket transcription.
        _whisper = Settings.SttMode.Equals("Server", StringComparison.OrdinalIgnoreCase)
            ? null
            : new WhisperClient(_http, Settings.WhisperUrl, Settings.Language);

        if (Settings.SshEnabled)
        {
            _ssh.Start(Settings.SshHost, Settings.SshPort, Settings.SshUser, Settings.SshKeyPath,
                Settings.SshLocalPort, Settings.SshRemotePort);
        }
        else
        {
            _ssh.Stop();
        }

        // Without a token nothing connects, and the method returns before starting the socket or
        // checking Whisper.
        if (string.IsNullOrWhiteSpace(Settings.Token))
        {
            SetStatus("Bağlantı anahtarı girilmedi — Ayarlar'ı açın.", Brushes.OrangeRed);
            IsConnected = false;
            return;
        }

        SetStatus("Bağlanıyor…", Brushes.Gray);
        // The outcome arrives later through the Connected or Disconnected events, not from this
        // call.
        _ws.Start(Settings.EffectiveServerUrl, Settings.Token, Settings.ClientName, Settings.CihazId);
        MicHint = _whisper is null ? "Ses çevirisi sunucuda yapılacak." : "Whisper kontrol ediliyor…";
        _ = EnsureWhisperAsync();
    }

    /// <summary>
    /// Returns at once in server mode. Otherwise it uses a running Whisper server, or starts one
    /// when WhisperAutoStart is on. The finally block makes preview setup run on every exit path,
    /// including the early returns.
    /// </summary>
    async Task EnsureWhisperAsync()
    {
        if (_whisper is null) return;
        try
        {
            if (await _whisper.IsAliveAsync(CancellationToken.None))
            {
                OnUi(() => MicHint = MikrofonHazirMetni());
                return;
            }

            if (!Settings.WhisperAutoStart)
            {
                OnUi(() => MicHint = "Sesli yazma şu an kapalı.");
                return;
            }

            var ok = await _whisperHost.EnsureRunningAsync(_whisper,
                Settings.WhisperExePath, Settings.WhisperModelPath, CancellationToken.None,
                Settings.WhisperArgs);
            // On failure the hint is left as it is, which is the text last sent by the host's
            // StatusChanged.
            OnUi(() => MicHint = ok ? MikrofonHazirMetni() : MicHint);
        }
        finally
        {
            _ = EnsurePreviewWhisperAsync();
        }
    }

    async Task EnsurePreviewWhisperAsync()
    {
        // Vosk is preferred. A Whisper preview server is tried only when the Vosk model fails to
        // load and the preview model file exists.
        if (!Settings.LivePreview) return;
        if (_vosk.Yukle(Settings.VoskModelPath))
        {
            OnUi(() => { MicHint = MikrofonHazirMetni(); OnizlemeUyarisiniGoster(); });
            return;
        }
        if (string.IsNullOrWhiteSpace(Settings.WhisperPreviewModelPath) || !File.Exists(Settings.WhisperPreviewModelPath))
            return;
        try
        {
            _whisperPreview = new WhisperClient(_previewHttp, Settings.WhisperPreviewUrl, Settings.Language);
            // A preview server that already answers is kept without starting a host.
            if (await _whisperPreview.IsAliveAsync(CancellationToken.None)) return;
            if (!await _previewHost.EnsureRunningAsync(_whisperPreview,
                    Settings.WhisperExePath, Settings.WhisperPreviewModelPath, CancellationToken.None,
                    Settings.WhisperPreviewArgs))
                _whisperPreview = null;
        }
        catch (Exception) { _whisperPreview = null; }
    }

    /// <summary>Kayıt sürerken aralıklı ara dökümü alır.</summary>
    async Task PreviewLoopAsync(CancellationToken token)
    {
        // A local copy keeps the loop on one client even if the field is replaced or cleared
        // meanwhile.
        var whisper = _whisperPreview;
        if (whisper is null) return;

        // Clamped to 0–2000 ms; for example 5000 becomes 2000, and 0 sends requests back to back.
        var aralik = TimeSpan.FromMilliseconds(
            Math.Clamp(Settings.PreviewIntervalMs, 0, 2000));
        while (!token.IsCancellationRequested && IsListening)
        {
            var snapshot = _recorder.Snapshot();
            // Polls every 80 ms until the snapshot has more than 12800 bytes beyond its first 44
            // before the first request is sent.
            if (snapshot.Length < 12800 + 44)
            {
                try { await Task.Delay(TimeSpan.FromMilliseconds(80), token); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            // Every pass transcribes the whole recording so far, not only new audio. Errors other
            // than cancellation are swallowed so the loop goes on.
            try
            {
                var onizleme = await whisper.TranscribeAsync(snapshot, token);
                // Checked again after the await, because recording may have stopped while the
                // request ran.
                if (!token.IsCancellationRequested && IsListening && !string.IsNullOrWhiteSpace(onizleme))
                    OnUi(() => PreviewText = onizleme);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { }

            if (aralik > TimeSpan.Zero)
            {
                try { await Task.Delay(aralik, token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    void OnPttPressed()
    {
        // In Toggle mode each press flips recording; in hold mode a press only starts it and
        // release stops it.
        if (Settings.PttMode.Equals("Toggle", StringComparison.OrdinalIgnoreCase))
        {
            ToggleListening();
        }
        else if (!IsListening)
        {
            StartListening();
        }
    }

    void OnPttReleased()
    {
        if (!Settings.PttMode.Equals("Toggle", StringComparison.OrdinalIgnoreCase) && IsListening)
        {
            _ = StopListeningAsync();
        }
    }

    void ToggleListening()
    {
        if (IsListening) _ = StopListeningAsync();
        else StartListening();
    }

    void StartListening()
    {
        // Guard: no second recording, none while a transcription is still running, none while
        // disconnected.
        if (IsListening || IsTranscribing || !IsConnected) return;
        try
        {
            // Stops any reply being spoken before recording begins.
            _tts.Stop();
            // If this throws, IsListening stays false and the error is shown as a system message.
            _recorder.Start(Settings.MicDeviceIndex, Settings.MaxRecordSeconds);
            IsListening = true;
            PreviewText = string.Empty;
            MicHint = "Dinliyor…";
            // Push-to-talk state is sent to the server without waiting for it.
            _ = _ws.PttAsync(Settings.SessionId, true);
            if (Settings.LivePreview)
            {
                if (_vosk.Hazir)
                    _vosk.Basla();
                else if (_whisperPreview is not null)
                {
                    // Any earlier preview loop is cancelled before a fresh token is created for
                    // the new one.
                    _previewCts?.Cancel();
                    _previewCts = new CancellationTokenSource();
                    _ = PreviewLoopAsync(_previewCts.Token);
                }
            }
        }
        catch (Exception ex)
        {
            AddSystem("Mikrofon açılamadı: " + ex.Message);
        }
    }

    async Task StopListeningAsync()
    {
        if (!IsListening) return;
        // The flags flip first, so repeat calls return early, the preview loop's IsListening check
        // exits, and the mic command is disabled.
        IsListening = false;
        IsTranscribing = true;
        _previewCts?.Cancel();
        _vosk.Bitir();
        MicHint = "Yazıya çevriliyor…";
        _ = _ws.PttAsync(Settings.SessionId, false);
        try
        {
            var wav = await _recorder.StopAsync();
            // A recording of 9600 bytes or fewer beyond its first 44 is rejected without
            // transcription; the finally block still resets the flags.
            if (wav.Length < 9600 + 44)
            {
                MicHint = "Kayıt çok kısa.";
                return;
            }

            // Local Whisper when configured, otherwise transcription over the socket.
            var text = _whisper is not null
                ? await _whisper.TranscribeAsync(wav, CancellationToken.None)
                : await _ws.TranscribeAsync(wav, Settings.Language, CancellationToken.None);
            // The dictionary fix runs before the blank check, so a result made empty by it counts
            // as not understood.
            text = _sozluk.Duzelt(text);
            if (string.IsNullOrWhiteSpace(text))
            {
                MicHint = "Anlaşılmadı, tekrar deneyin.";
                return;
            }
            // İsteğe bağlı: metni yapay zekâya düzelttir. Düzeltme en çok 30 sn sürer;
            // zaman aşımında ya da başka bir hatada metin değiştirilmeden eklenir.
            if (Settings.YazimDuzeltme && IsConnected)
            {
                MicHint = "Yazım düzeltiliyor…";
                // The token cancels the correction after 30 seconds.
                using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                try { text = await _ws.CorrectAsync(text, _sozluk.Sozluk, sure.Token); }
                catch (Exception) { /* olduğu gibi kullan */ }
            }
            // Appends to text already typed with one space, for example "merhaba  " plus "dünya"
            // gives "merhaba dünya".
            InputText = string.IsNullOrWhiteSpace(InputText) ? text : InputText.TrimEnd() + " " + text;
            SonSesMetni = text;
            MicHint = "Metin kaydetmek için mikrofona basın";
            // Auto-send happens only when SendCommand would allow it: connected, account active,
            // not busy and non-empty input.
            if (Settings.AutoSend && SendCommand.CanExecute(null))
                _ = SendInputAsync(fromVoice: true);
        }
        catch (SpeechException ex)
        {
            AddSystem(ex.Message);
            MicHint = "Ses çevrilemedi.";
        }
        catch (Exception ex)
        {
            AddSystem("Ses işlenemedi: " + ex.Message);
            MicHint = "Ses çevrilemedi.";
        }
        finally
        {
            // Runs on every path, so the mic becomes usable again and the preview text is cleared.
            IsTranscribing = false;
            PreviewText = string.Empty;
        }
    }

    /// <summary>
    /// Clears the input box before sending; whitespace-only input sends nothing.
    /// </summary>
    Task SendInputAsync(bool fromVoice = false) { var text = InputText.Trim(); if (text.Length == 0) return Task.CompletedTask; InputText = string.Empty; return SendTextAsync(text, fromVoice); }

    async Task SendTextAsync(string text, bool fromVoice)
    {
        // Adds the user message and an empty streaming assistant bubble, then stays busy until
        // OnDone, OnServerError, OnDisconnected or a send failure calls FinishStreaming.
        if (!IsConnected || IsBusy) return;
        Messages.Add(new ChatMessage("user", text));
        _streaming = new ChatMessage("assistant", string.Empty) { IsStreaming = true };
        Messages.Add(_streaming);
        _eylemler = null;
        IsBusy = true;
        try
        {
            // The returned id is what OnDelta, OnDone and OnServerError compare against.
            _activeRequestId = await _ws.SendChatAsync(Settings.SessionId, text, fromVoice);
        }
        catch (Exception ex)
        {
            // On a send failure the empty bubble stays but is no longer marked as streaming.
            FinishStreaming();
            AddSystem("Gönderilemedi: " + ex.Message);
        }
    }

    void OnAracCalisti(string ozet, bool basarili)
    {
        // Bu bilgisayarda yapılan işlemler, cevabın üstünde ayrı bir mesajda satır satır gösterilir.
        var satir = (basarili ? "• " : "• ✕ ") + ozet;
        // The first action of a turn creates one bubble inserted just before the streaming reply,
        // or added at the end if there is none; later actions add lines. A success shows as "•
        // summary", a failure as "• ✕ summary".
        if (_eylemler is null)
        {
            _eylemler = new ChatMessage("eylem", "Bu bilgisayarda:\n" + satir);
            var endeks = _streaming is null ? -1 : Messages.IndexOf(_streaming);
            if (endeks >= 0) Messages.Insert(endeks, _eylemler);
            else Messages.Add(_eylemler);
            return;
        }

        _eylemler.Append("\n" + satir);
    }

    async Task TelefonBaglaAsync()
    {
        try
        {
            await _ws.TelefonBaglaAsync();
        }
        catch (Exception ex)
        {
            AddSystem("Eşleştirme kodu istenemedi: " + ex.Message);
        }
    }

    void TelefonPaketiniGoster(PairBundle paket)
    {
        // Telefon yerel bir adrese internetten ulaşamaz; dış erişimli adres yoksa
        // kod yerine bilgi gösterilir.
        if (Settings.SshEnabled || !Settings.ServerUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            BilgiPenceresi.Goster("Telefonu bağla",
                "Bu bilgisayar sunucuya yerel bir adresle bağlı. Telefon internetten bağlanacağı "
                + "için sunucu adresinin wss:// ile başlayan genel adres olması gerekiyor (Ayarlar → "
                + "Sunucu adresi).", Application.Current?.MainWindow);
            return;
        }

        TelefonQrPenceresi.Goster(paket, Settings.ServerUrl, Application.Current?.MainWindow);
    }

    async Task GucKomutunuIsleAsync(PowerCommand komut)
    {
        // Bir kapatma geri sayımı sürerken gelen yeni komut reddedilir.
        var yenidenBaslat = komut.Action == PowerActions.Restart;
        var eylem = yenidenBaslat ? "yeniden başlatma" : "kapatma";
        // Reports the state back to the server; a failed report is swallowed so handling carries
        // on.
        async Task RaporAsync(string durum, string? mesaj = null, IReadOnlyList<string>? belgeler = null, int saniye = 0)
        {
            try
            {
                await _ws.GucRaporuAsync(new PowerReport
                {
                    CommandId = komut.CommandId, Status = durum, Message = mesaj,
                    Unsaved = belgeler ?? Array.Empty<string>(), Seconds = saniye,
                });
            }
            catch (Exception) { /* sunucuya ulaşamadı; komuta aynen devam ediliyor */ }
        }

        // The check and the set have no await between them, and this runs through OnUi, so two
        // commands cannot both pass; finally clears the flag on every exit.
        if (_kapatmaSuruyor)
        {
            await RaporAsync(PowerReportStatus.Failed, "Bilgisayarda zaten bir kapatma geri sayımı sürüyor.");
            return;
        }
        _kapatmaSuruyor = true;
        try
        {
            // Kaydedilmemiş belge varsa kapatmadan önce telefondan onay istenir.
            if (!komut.Force)
            {
                // Unless Force is set, open unsaved documents are searched on a worker thread, and
                // if any are found the command ends with a NeedsConfirmation report.
                var belgeler = await Task.Run(GucIslemleri.KaydedilmemisBelgeler);
                if (belgeler.Count > 0)
                {
                    await RaporAsync(PowerReportStatus.NeedsConfirmation, belgeler: belgeler);
                    AddSystem($"Telefondan {eylem} istendi. Kaydedilmemiş belgeler olduğu için "
                        + "telefona soruldu: " + string.Join(", ", belgeler));
                    return;
                }
            }

            // The countdown is clamped to 5–300 seconds; for example 2 becomes 5 and 900 becomes
            // 300.
            var saniye = Math.Clamp(komut.CountdownSeconds, 5, 300);
            await RaporAsync(PowerReportStatus.CountingDown, saniye: saniye);
            AddSystem($"Telefondan {eylem} istendi; {saniye} saniyelik geri sayım başladı.");
            // A false result means the person at the computer cancelled during the countdown.
            if (!await KapatmaPenceresi.SorAsync(saniye, yenidenBaslat, komut.Test))
            {
                await RaporAsync(PowerReportStatus.Cancelled, "Bilgisayar başındaki kişi iptal etti.");
                AddSystem($"Telefondan istenen {eylem} bu bilgisayarda iptal edildi.");
                return;
            }

            // Executing is reported even for a test, which then stops without powering off.
            await RaporAsync(PowerReportStatus.Executing, komut.Test ? "sınama" : null);

            if (komut.Test)
            {
                AddSystem("Sınama: " + eylem + " komutu verilmedi.");
                return;
            }

            // Waits 600 ms after the Executing report before calling Kapat.
            await Task.Delay(600);
            GucIslemleri.Kapat(yenidenBaslat);
        }
        catch (Exception ex)
        {
            await RaporAsync(PowerReportStatus.Failed, ex.Message);
            AddSystem("Bilgisayar kapatılamadı: " + ex.Message);
        }
        finally
        {
            _kapatmaSuruyor = false;
        }
    }

    void OnDelta(Delta delta)
    {
        // Deltas from any other or finished request are dropped.
        if (delta.RequestId != _activeRequestId) return;
        _streaming?.Append(delta.Text);
    }

    void OnDone(Done done)
    {
        if (done.RequestId != _activeRequestId) return;
        if (_streaming is not null)
        {
            // The final text replaces the bubble only when nothing was streamed; a cancelled,
            // empty reply shows "(iptal edildi)".
            if (string.IsNullOrEmpty(_streaming.Text))
                _streaming.Text = done.Cancelled ? "(iptal edildi)" : done.Text;
            // Speaks the reply unless it was cancelled.
            if (Settings.SpeakReplies && !done.Cancelled)
                _tts.Speak(_streaming.Text);
        }
        FinishStreaming();
    }

    void OnServerError(ErrorMessage error)
    {
        // An error for the active request removes an empty reply bubble and ends the turn; errors
        // for other requests only add a message, which every error does.
        if (error.RequestId is not null && error.RequestId == _activeRequestId)
        {
            if (_streaming is not null && string.IsNullOrEmpty(_streaming.Text))
                Messages.Remove(_streaming);
            FinishStreaming();
        }
        AddSystem(error.Message);
    }

    /// <summary>
    /// Resets the per-turn state; the finished messages stay in Messages.
    /// </summary>
    void FinishStreaming()
    {
        if (_streaming is not null) _streaming.IsStreaming = false;
        _streaming = null;
        _eylemler = null;
        _activeRequestId = null;
        IsBusy = false;
    }

    async Task CancelAsync()
    {
        // Sends only the cancel request; the turn ends when the server's Done or error arrives.
        if (_activeRequestId is null) return;
        try { await _ws.CancelAsync(_activeRequestId); }
        catch (Exception ex) { AddSystem("İptal gönderilemedi: " + ex.Message); }
    }

    /// <summary>
    /// The message being read aloud, so a second click on it stops playback.
    /// </summary>
    ChatMessage? _okunan;

    public void SesliOku(ChatMessage mesaj)
    {
        // Clicking the message already being spoken stops it; any other click starts reading that
        // message.
        if (_tts.Konusuyor && ReferenceEquals(_okunan, mesaj))
        {
            _tts.Stop();
            _okunan = null;
            return;
        }
        _okunan = mesaj;
        _tts.Speak(mesaj.Text);
    }

    async Task NewConversationAsync()
    {
        _tts.Stop();
        // A failed or skipped server reset is ignored; the local session still gets a new
        // 32-character id and the list is cleared.
        try { if (IsConnected) await _ws.ResetAsync(Settings.SessionId); } catch { /* yerel temizlensin */ }
        Settings.SessionId = Guid.NewGuid().ToString("N");
        Settings.Save();
        Messages.Clear();
        AddSystem("Yeni konuşma başladı.");
    }

    void OnConnected(Welcome welcome)
    {
        IsConnected = true;
        // Builds, for example, "Name · Provider · Model", leaving the model part out when it is
        // null.
        ServerInfo = welcome.ServerName + " · " + welcome.Provider + (welcome.Model is null ? "" : " · " + welcome.Model);
        HeaderHint = KonusmaIpucu();
        SetStatus("Bağlı", Brushes.SeaGreen);
        HesabiGoster(welcome.Account);
        if (Messages.Count == 0 && AsistanAcik)
            AddSystem("Mikrofon butonuna basarak ses kaydedin veya kutucuğa yazı yazın.");
        // This one-shot request takes priority over the introduction, which is raised only while
        // TanitimGosterildi is unset.
        if (BaglanincaTelefonuBagla)
        {
            BaglanincaTelefonuBagla = false;
            _ = TelefonBaglaAsync();
        }
        else if (!Settings.TanitimGosterildi)
        {
            TanitimGosterilsin?.Invoke(!AsistanAcik);
        }
    }

    public bool BaglanincaTelefonuBagla { get; set; }

    /// <summary>
    /// The argument is true when the assistant is closed for this account.
    /// </summary>
    public event Action<bool>? TanitimGosterilsin;

    /// <summary>
    /// Persists that the introduction was shown, so OnConnected stops raising TanitimGosterilsin.
    /// </summary>
    public void TanitimGosterildi()
    {
        Settings.TanitimGosterildi = true;
        Settings.Save();
    }

    void HesabiGoster(AccountInfo? hesap)
    {
        // A null account counts as active. An inactive account with status "askida" is shown as
        // suspended, and any other inactive status as the free plan with an optional purchase
        // link.
        AsistanAcik = hesap is null or { Active: true };
        _satinAlmaAdresi = null;
        if (hesap is null or { Active: true })
        {
            PlanBandi = null;
            if (IsConnected)
            {
                SetStatus("Bağlı", Brushes.SeaGreen);
                HeaderHint = KonusmaIpucu();
            }
        }
        else if (hesap.Status == "askida")
        {
            SetStatus("Hesap askıda", Brushes.OrangeRed);
            HeaderHint = string.Empty;
            PlanBandi = hesap.Message ?? "Hesabınız askıya alındı.";
        }
        else
        {
            SetStatus("Bağlı · Ücretsiz", Brushes.SeaGreen);
            HeaderHint = string.Empty;
            PlanBandi = hesap.Message ?? "Asistan Pro planla kullanılır.";
            // Only an absolute https URL is kept; anything else leaves the upgrade button hidden.
            _satinAlmaAdresi = Uri.TryCreate(hesap.PurchaseUrl, UriKind.Absolute, out var adres)
                && adres.Scheme == Uri.UriSchemeHttps ? adres.AbsoluteUri : null;
        }
        OnPropertyChanged(nameof(ProyaGecGorunur));
        ProyaGecCommand.RaiseCanExecuteChanged();
    }

    void ProyaGec()
    {
        // Satın alma adresi yalnızca https ise tutulur.
        if (_satinAlmaAdresi is not { } adres) return;
        // Shell execution opens the URL with the system's default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true }); }
        catch (Exception) { AddSystem("Tarayıcı açılamadı: " + adres); }
    }

    void GuncellemeHazirOldu(GuncellemePaketi paket)
    {
        _hazirGuncelleme = paket;
        OnPropertyChanged(nameof(GuncellemeHazir));
        OnPropertyChanged(nameof(GuncellemeMetni));
        GuncelleCommand.RaiseCanExecuteChanged();
    }

    void SimdiGuncelle()
    {
        Settings.Save();
        // Settings are saved first because a successful install call ends the process immediately.
        if (_guncelleyici.SimdiKur(false))
            System.Environment.Exit(0);
        AddSystem("Güncelleme kurulamadı; uygulama bir sonraki açılışta yeniden deneyecek.");
    }

    void OnDisconnected(string reason)
    {
        IsConnected = false;
        HeaderHint = "Birazdan yeniden denenecek.";
        SetStatus(reason, Brushes.OrangeRed);
        // A reply still in progress is closed locally and marked as incomplete.
        if (IsBusy)
        {
            FinishStreaming();
            AddSystem("Bağlantı koptu; cevap tamamlanamadı.");
        }
    }

    /// <summary>
    /// The hint follows PttMode, in the same case-insensitive way as the press handlers.
    /// </summary>
    string KonusmaIpucu() => Settings.PttMode.Equals("Toggle", StringComparison.OrdinalIgnoreCase)
        ? "Konuşmak için mikrofon düğmesine basın, bitince tekrar basın."
        : "Konuşmak için mikrofon düğmesine basılı tutun.";

    static string MikrofonHazirMetni() => "Hazır";

    void OnizlemeUyarisiniGoster()
    {
        // Shown once; the flag is saved before the window opens.
        if (Settings.OnizlemeUyarisiGosterildi) return;
        Settings.OnizlemeUyarisiGosterildi = true;
        Settings.Save();
        BilgiPenceresi.Goster(
            "Tek seferlik bilgilendirme",
            "Siz konuşurken kelime kelime eklenen ön gösterim hatalı olabilir; ancak konuşma bittikten sonra gelecek olan metin çok daha isabetli olacaktır.");
    }

    void SetStatus(string text, Brush brush) { StatusText = text; StatusBrush = brush; }

    void AddSystem(string text) => Messages.Add(new ChatMessage("system", text));

    /// <summary>
    /// Runs the action inline when already on the UI thread or when there is no application;
    /// otherwise it is queued with BeginInvoke and runs after the caller returns.
    /// </summary>
    static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the property name. The return value tells callers whether to raise
    /// dependent notifications.
    /// </summary>
    bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    #endregion

    /// <summary>
    /// Stops the timer and cancels the preview first, then disposes the components; the HttpClients
    /// come last, after the clients that use them.
    /// </summary>
    public void Dispose()
    {
        _guncellemeSaati.Stop();
        _previewCts?.Cancel();
        _vosk.Dispose();
        _ws.Dispose();
        _recorder.Dispose();
        _ptt.Dispose();
        _ssh.Dispose();
        _whisperHost.Dispose();
        _previewHost.Dispose();
        _tts.Dispose();
        _http.Dispose();
        _previewHttp.Dispose();
    }
}
