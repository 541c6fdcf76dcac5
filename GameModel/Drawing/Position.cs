using System.Collections.Generic;
using System.Linq;

namespace GameModel.Drawing
{
    /// <summary>
    /// A position of the game: its spots and the regions that the
    /// drawn lines split the plane into.
    /// </summary>
    public class Position
    {
        /// <summary>
        /// Get or set the number of line ends at each spot (0 to 3).
        /// </summary>
        public List<int> Spots { get; set; } = new List<int>();

        /// <summary>
        /// Get or set, for each region, the indexes of the spots
        /// on its border.
        /// </summary>
        public List<List<int>> Regions { get; set; } = new List<List<int>>();

        /// <summary>
        /// Checks whether no region allows a move, that is whether the
        /// distinct spots on the border of each region have fewer than
        /// two free line ends in all.
        /// </summary>
        /// <returns>Returns whether the game is over.</returns>
        public bool IsGameOver()
        {
            return Regions.All(
                region => region.Distinct().Sum(spot => 3 - Spots[spot]) < 2);
        }
    }
}
