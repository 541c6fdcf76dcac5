using GameModel.Drawing;

namespace NetworkClasses
{
    /// <summary>
    /// A move made by a player, sent to the opponent in a position update.
    /// </summary>
    public class PlayersMove
    {
        /// <summary>
        /// Get or set how the move redraws the position.
        /// </summary>
        public RedrawingInfo RedrawingInfo { get; set; } = new RedrawingInfo();
    }
}
