namespace ThorsKist
{
    /// <summary>One material spent on a craft: name, amount, quality.</summary>
    public class CraftDraw
    {
        public string Name;
        public int Amount;
        /// <summary>
        /// -1 stands for any quality.
        /// </summary>
        public int Quality = -1;
    }
}
