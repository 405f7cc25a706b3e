namespace SesliAsistan.Ajan;

/// <summary>
/// Hesap sunucusunun döndürdüğü hesap; <c>Durum</c> "askida" ise hesap askıdadır.
/// </summary>
public sealed record HesapBilgisi
{
    public string Durum { get; init; } = string.Empty;

    public string Eposta { get; init; } = string.Empty;

    public string? Mesaj { get; init; }

    public string PlanAdi { get; init; } = string.Empty;

    public bool Aktif { get; init; }
}

/// <summary>
/// Kayıt ve şifre yenilemede e-postayla gönderilen bağlantının beklemesi; <c>Bekleme</c>
/// kayit-durumu ile yoklanır.
/// </summary>
public sealed record KayitBeklemesi
{
    public string Bekleme { get; init; } = string.Empty;

    public string Eposta { get; init; } = string.Empty;
}
