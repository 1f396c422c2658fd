/*
 * Shows a splash window with the logo from the Assets folder beside the application, loaded only
 * if that file exists; SetStatus replaces the status text.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace LannoFen;

public partial class SplashWindow : System.Windows.Window
{
    public SplashWindow()
    {
        InitializeComponent();
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "it_tech_futuristic_cutout.png");
        if (File.Exists(logoPath))
        {
            LogoImage.Source = new BitmapImage(new Uri(logoPath));
        }
    }

    public void SetStatus(string status) => StatusText.Text = status;
}
