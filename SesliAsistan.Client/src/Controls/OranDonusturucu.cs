using System.Globalization;
using System.Windows.Data;

namespace SesliAsistan.Client.Controls;

/// <summary>
/// Kutucuğun genişliğinin verilen en-boy oranına bağlandığı bir değer verir.
/// WPF'te hücre yüksekliği genişlikten otomatik çıkmıyor, bu eksik o.
///
/// Genişlik henüz belli değilse ya da sıfır veya eksi gelirse sonsuz döner.
/// 0 dönseydi hücre 0 yüksekliğe düşer ve görünmez olurdu.
/// </summary>
public sealed class OranDonusturucu : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // NaN is checked separately because NaN <= 0 is false.
        if (value is not double genislik || double.IsNaN(genislik) || genislik <= 0)
            return double.PositiveInfinity;

        // Parametre sayı olarak verilmişse oran odur, yoksa genişliğin yarısı.
        var oran = 0.5;
        // The parameter is parsed with invariant culture, so "0.75" works whatever the UI language
        // is.
        if (parameter is string metin &&
            double.TryParse(metin, NumberStyles.Float, CultureInfo.InvariantCulture, out var verilen))
            oran = verilen;

        // A negative ratio gives 0; for example width 200 with the default 0.5 gives 100.
        return Math.Max(0, genislik * oran);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
