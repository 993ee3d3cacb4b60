// Stand-in for ObleVo.Updates, the maker's update library: no registry serves it and its update
// service can't be had here. It holds only what MainWindow.InitializeUpdater calls, finds no
// update and shows nothing.
using System.IO;
using System.Windows;

namespace ObleVo.Updates;

public static class UpdateText
{
    static string language = "en";
    public static void Set(string language) => UpdateText.language = language;
}

/// <param name="CanUpdate">The gate that says when an update may act.</param>
public sealed record UpdateProduct(string Id, string Name, string Version, string UpgradeCode, Func<bool> CanUpdate);

public sealed class UpdateController
{
    UpdateController(UpdateProduct product) => Product = product;
    public UpdateProduct Product { get; }
    /// <summary>With no update service there is never an update to show; in capture mode it would not look at all.</summary>
    public static UpdateController Attach(Window owner, UpdateProduct product, bool capture) => new(product);
}

public static class UpdateUiTest
{
    /// <summary>Writes one line naming the product, its version and whether its gate is open now, then exits with 0.</summary>
    public static async Task RunAsync(Window window, UpdateController controller, string path)
    {
        var product = controller.Product;
        await File.WriteAllTextAsync(path, $"{product.Id} {product.Version} update gate {(product.CanUpdate() ? "open" : "closed")}{Environment.NewLine}");
        Application.Current.Shutdown(0);
    }
}
