using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace FD2TestUtility;

public partial class CustomPriceWindow : Window
{
    public CustomPriceWindow() : this(new CustomPriceResult(), string.Empty) { }

    /// <summary>
    /// Starts from the current price pair and the main window's price decimals text. Send closes
    /// with a CustomPriceResult, Cancel with null.
    /// </summary>
    public CustomPriceWindow(CustomPriceResult current, string? priceDecimals)
    {
        InitializeComponent();
        CreditBox.Text = current.CreditPrice.ToString(CultureInfo.InvariantCulture);
        CashBox.Text = current.CashPrice.ToString(CultureInfo.InvariantCulture);
        DecimalsBox.Text = priceDecimals;
        SendButton.Click += SendButton_Click;
        CancelButton.Click += (_, _) => Close(null);
    }

    private void SendButton_Click(object? sender, RoutedEventArgs e)
    {
        // No sign is accepted, so a negative price never reaches the six-digit price fields.
        if (!decimal.TryParse(CreditBox.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal credit) ||
            !decimal.TryParse(CashBox.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal cash) ||
            !int.TryParse(DecimalsBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int decimals))
        {
            ErrorText.Text = "Enter prices such as 1.239 and the price decimals as a whole number.";
            return;
        }

        Close(new CustomPriceResult { CreditPrice = credit, CashPrice = cash, PriceDecimals = decimals });
    }
}
