using System.Windows;
using System.Windows.Controls;
using SelveRo.Models;

namespace SelveRo;

// Placeholders so that every submission builds; each issue that fills a member deletes its line.
public partial class MainWindow
{
    private string? ResolvedPivot() => throw new NotImplementedException("issue 5");
    private string ResolveUpdateDestination(out bool overlay, out string? error) => throw new NotImplementedException("issue 5");
}
