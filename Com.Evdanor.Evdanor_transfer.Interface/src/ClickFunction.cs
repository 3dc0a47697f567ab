namespace Com.Evdanor.Evdanor_transfer.Interface
{
    /// <summary>
    /// Callbacks that a child view hands back to its list.
    /// </summary>
    public static class ClickFunction
    {
        /// <summary>
        /// Removes origin, the child view that asked, from its list.
        /// </summary>
        public delegate void ClickRemove(object origin);
    }
}
