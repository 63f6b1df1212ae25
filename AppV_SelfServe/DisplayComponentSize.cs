namespace AppV_SelfServe
{
    /// <summary>
    /// The size state of one of the main window's package lists.
    /// </summary>
    public class DisplayComponentSize
    {
        public bool is_minimized;
        public double current_height;
    }
}
