namespace GameModel.Drawing
{
    /// <summary>
    /// Information about how a move redraws the position.
    /// </summary>
    public class RedrawingInfo
    {
        /// <summary>
        /// Get or set the position after the move.
        /// </summary>
        public Position RedrawnPosition { get; set; } = new Position();
    }
}
