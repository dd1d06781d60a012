using Avalonia.Controls;

namespace GeoConverterJP.Views;

public partial class ConversionView : UserControl
{
}
