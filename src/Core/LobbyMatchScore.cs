using System.Collections.Generic;

namespace RoundsP2P.Core
{
    /// <summary>
    /// Match wins per Photon actor across rematches in one lobby. A game-over only records the
    /// winner; the win counts once the rematch starts, so the HUD still shows the old score at the
    /// rematch prompt. A later game-over before the rematch replaces the pending winner.
    /// </summary>
    public sealed class LobbyMatchScore
    {
        private readonly Dictionary<int,int> _wins=new Dictionary<int,int>();
        private int? _pending;

        /// <summary>Actor numbers start at 1; 0 or less means no player was found and records nothing.</summary>
        public void RecordMatchWinner(int actor){ if(actor>0) _pending=actor; }

        public bool StartRematch()
        {
            if(_pending==null) return false;
            _wins[_pending.Value]=WinsFor(_pending.Value)+1;_pending=null;
            return true;
        }

        public int WinsFor(int actor)=>_wins.TryGetValue(actor,out int wins)?wins:0;
    }
}
