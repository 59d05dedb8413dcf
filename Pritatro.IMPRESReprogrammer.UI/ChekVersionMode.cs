namespace Pritatro.IMPRESReprogrammer.UI
{
    /// <summary>
    /// When to check the update server for newer firmware: Auto at every start (File > Auto
    /// Check), Manual only with the Check Version button. Saved in UserData.xml.
    /// </summary>
    public enum ChekVersionMode
    {
        Auto,
        Manual,
    }
}
