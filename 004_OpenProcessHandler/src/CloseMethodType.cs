namespace OpenProcessHandler
{
    /// <summary>
    /// Defines the different ways how applications can be closed on client.
    /// </summary>
    internal enum CloseMethodType 
    {
        /// <summary>
        /// Kill all processes, which are matching to the filters
        /// </summary>
        Kill,

        /// <summary>
        /// Close all app, which have MainWindow OpenIcon
        /// </summary>
        CloseMainWindow,

        /// <summary>
        /// Close all known apps, wheter it has icon or not.
        /// </summary>
        CloseAllWindow
    }
}
