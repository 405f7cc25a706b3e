using System.Windows;

namespace SesliAsistan.Client;

/// İlk açılışta gösterilen tanıtım; ücretsiz planda asistanın Pro planla geldiğini de söyler.
public partial class TanitimPenceresi : Window
{
    public TanitimPenceresi(bool ucretsiz)
    {
        InitializeComponent();
        ProNotu.Visibility = ucretsiz ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();
}
