namespace ZimuBLL
{
    /// <summary>
    /// The caption settings that ControlBLL reads, with their defaults.
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// How many caption lines are shown at once.
        /// </summary>
        public static decimal lines = 2;
        /// <summary>
        /// How many characters a caption line holds.
        /// </summary>
        public static int lineSize = 20;
        /// <summary>
        /// How many seconds a shown line stays; 0 or less keeps it.
        /// </summary>
        public static int showSecond = 5;
        /// <summary>
        /// Sent to the overlay when nothing is left to show.
        /// </summary>
        public static string nothingShowString = "";
    }
}
