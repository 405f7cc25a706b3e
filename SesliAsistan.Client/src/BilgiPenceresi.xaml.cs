using System.Windows;

namespace SesliAsistan.Client;

/// Kısa bir bilgiyi gösteren küçük pencere.
public partial class BilgiPenceresi : Window
{
    private BilgiPenceresi(string baslik, string metin)
    {
        InitializeComponent();
        Title = baslik;
        Metin.Text = metin;
    }

    public static void Goster(string baslik, string metin, Window? sahip = null)
    {
        var pencere = new BilgiPenceresi(baslik, metin);
        if (sahip is { IsVisible: true })
            pencere.Owner = sahip;
        else
            pencere.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        pencere.ShowDialog();
    }

    private void Tamam_Click(object sender, RoutedEventArgs e) => Close();
}
