using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SesliAsistan.Client.Services;

public sealed class ClientSettings
{
    /// <summary>
    /// Read once at type load; changing the environment variable later has no effect on this
    /// process.
    /// </summary>
    public static readonly string Directory = ResolveSettingsDirectory();

    private static string ResolveSettingsDirectory()
    {
        var custom = Environment.GetEnvironmentVariable("OFIS_ASISTAN_AYAR_KLASORU");
        return !string.IsNullOrEmpty(custom)
            ? custom
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OfisSesliAsistan");
    }
    private static readonly string FilePath = System.IO.Path.Combine(Directory, "settings.json");
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string ServerUrl { get; set; } = "ws://127.0.0.1:8765/ws";
    public string ClientName { get; set; } = Environment.MachineName;
    /// <summary>
    /// A fresh value is generated whenever the file lacks one, so it stays the same only once
    /// saved.
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Holds the Base64 DPAPI blob only; the plain token is never written to the file.
    /// </summary>
    public string? TokenProtected { get; set; } // DPAPI şifreli
    public string CihazId { get; set; } = string.Empty;        // cihaz kimliği

    /// <summary>
    /// Kept out of JSON so the plain token cannot be serialised next to the protected one.
    /// </summary>
    [JsonIgnore]
    public string Token
    {
        // Decrypting on every read returns an empty string for a missing or undecryptable value,
        // never null.
        get => Unprotect(TokenProtected);
        // Setting null or empty clears TokenProtected, which is then left out of the file by
        // WhenWritingNull.
        set => TokenProtected = Protect(value);
    }
    public bool OnizlemeUyarisiGosterildi { get; set; }
    public bool TanitimGosterildi { get; set; } // ilk açılışta bir kez gösterilen tanıtım

    /// <summary>
    /// Asistanın yanıtını yerelde sesli okutur; varsayılan KAPALI.
    /// </summary>
    public bool SpeakReplies { get; set; }

    /// <summary>SSH tüneli: açıkken konuşma sunucuya tünelin yerel ucu üzerinden gider.</summary>
    public bool SshEnabled { get; set; }
    public string SshHost { get; set; } = string.Empty;
    public int SshPort { get; set; } = 22;
    public string SshUser { get; set; } = string.Empty;
    public string SshKeyPath { get; set; } = string.Empty;
    public int SshRemotePort { get; set; } = 8765;               // uzak servis portu
    public int SshLocalPort { get; set; } = 18765;               // istemcinin tünel ucu

    /// <summary>Efektif sunucu adresi: tünel açıkken adres tünele işaret eder.</summary>
    [JsonIgnore]
    public string EffectiveServerUrl =>
        SshEnabled ? $"ws://127.0.0.1:{SshLocalPort}/ws" : ServerUrl;

    public string SttMode { get; set; } = "Local";
    public string WhisperUrl { get; set; } = "http://127.0.0.1:8080/inference";
    public string WhisperExePath { get; set; } = string.Empty;
    public string WhisperModelPath { get; set; } = string.Empty;
    public bool WhisperModelOtomatik { get; set; } = true;
    public bool WhisperAutoStart { get; set; } = true;
    public string WhisperArgs { get; set; }
        = "-mc 0";
    public string Language { get; set; } = "tr";
    public bool LivePreview { get; set; } = true;                // dikerken akış önizlemesi
    /// <summary>Önizlemenin ayrı küçük modeli.</summary>
    public string WhisperPreviewModelPath { get; set; } = string.Empty;

    /// <summary>Yerel Vosk modelinin yolu.</summary>
    public string VoskModelPath { get; set; } = string.Empty;

    // Önizleme hattı: ana modelden ayrı, küçük bir whisper-server.
    public string WhisperPreviewUrl { get; set; } = "http://127.0.0.1:8081/inference";
    public int PreviewIntervalMs { get; set; } = 120;             // önizleme isteği aralığı
    public string WhisperPreviewArgs { get; set; }
        = "-bo 1 -bs 1";
    public bool YazimDuzeltme { get; set; } = true;

    public int MaxRecordSeconds { get; set; } = 60;
    public int MicDeviceIndex { get; set; } = -1;
    public string PttKey { get; set; } = "F13";
    public string PttMode { get; set; } = "Hold";                // Hold (basılı tut) | Toggle

    public string SerialPort { get; set; } = string.Empty;
    public int SerialBaud { get; set; } = 115200;

    public bool AutoSend { get; set; } = true;
    public string TtsVoice { get; set; } = string.Empty;

    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }

    public static ClientSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Missing properties keep their initialiser defaults, so older files load with
                // newer settings filled in.
                var loaded = JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath), JsonOptions);
                if (loaded is not null)
                {
                    // Runs on loaded settings too, so a file without CihazId gets one assigned and
                    // written back.
                    loaded.CihazKimliginiSabitle();
                    return loaded;
                }
            }
        }
        catch
        {
            // Bozuk ayar dosyası uygulamanın açılmasını engellememeli.
        }
        // Reached when the file is missing, null or unreadable; a file that exists but could not be
        // read is not written over here, only by a later explicit Save.
        var yeni = new ClientSettings();
        yeni.CihazKimliginiSabitle(kaydet: !File.Exists(FilePath));
        return yeni;
    }

    /// <summary>Cihaz kimliği yoksa bir kez üretir ve istenirse kaydeder.</summary>
    private void CihazKimliginiSabitle(bool kaydet = true)
    {
        if (!string.IsNullOrWhiteSpace(CihazId))
        {
            return;
        }
        // Takes the first 12 hex characters of a dashless GUID.
        CihazId = Guid.NewGuid().ToString("N")[..12];
        // A failed or skipped save leaves the ID only in memory and a new one is made on the next
        // start.
        if (kaydet)
            try { Save(); } catch { }
    }

    public void Save()
    {
        // Creates the folder on first save; nothing here catches write errors, so callers do.
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>Ayarlar penceresi için derin kopya.</summary>
    public ClientSettings Clone() =>
        JsonSerializer.Deserialize<ClientSettings>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;

    private static string? Protect(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        var bytes = Encoding.UTF8.GetBytes(value);
        // CurrentUser scope means only the same Windows user can decrypt it; under another account
        // Unprotect returns an empty string.
        return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }

    private static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return string.Empty;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty; // bozuk/farklı kullanıcının kasası → boş
        }
    }
}
