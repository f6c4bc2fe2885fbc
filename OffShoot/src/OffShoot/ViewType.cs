namespace OffShoot
{
    /// <summary>
    /// The pane the main window shows in its centre. MainWindow.xaml's DataTriggers match the member names as text.
    /// </summary>
    public enum ViewType
    {
        DISKVIEW,
        TRANSFERVIEW
    }
}
