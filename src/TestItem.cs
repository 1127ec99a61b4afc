namespace WpfHubLog
{
    /// <summary>
    /// Element type of MainWindow's Items and Items2 collections.
    /// </summary>
    public class TestItem
    {
    }
}
