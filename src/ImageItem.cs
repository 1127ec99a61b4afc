namespace WpfHubLog
{
    /// <summary>
    /// Element type of MainWindow's Images collection.
    /// </summary>
    public class ImageItem
    {
    }
}
