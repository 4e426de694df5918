using System.Collections;
using System.Collections.Generic;

namespace RoundsP2P.Core
{
    /// <summary>
    /// The game's Photon client writes the room capacity as an int under GamePropertyKey 243 and
    /// open/visible as flag bits (1 open, 2 visible) in an int under ParameterCode 191; the hosted
    /// server reads capacity only as a byte under 255 and open/visible only as bools under 253/254
    /// of the op's game-property table. Without this rewrite the room has no capacity limit.
    /// </summary>
    public static class PhotonWireCompatibility
    {
        public const byte GamePropertiesKey=248, PropertiesKey=251, RoomFlagsKey=191, MaxPlayersIntKey=243, MaxPlayersKey=255, IsVisibleKey=254, IsOpenKey=253;
        public const int OpenFlag=1, VisibleFlag=2;

        /// <summary>usePropertiesKey picks the table under 251 (else 248); a missing table is created.</summary>
        public static void NormalizeRoomOptions(Dictionary<byte,object> op,bool usePropertiesKey)
        {
            if(op==null) return;
            byte key=usePropertiesKey?PropertiesKey:GamePropertiesKey;
            if(!(op.TryGetValue(key,out object found) && found is IDictionary table)) op[key]=table=new Dictionary<object,object>();
            if(table.Contains(MaxPlayersIntKey))
            {
                // Photon capacities are bytes; anything outside 0..255 is clamped, 0 stays "no limit".
                object max=table[MaxPlayersIntKey];table.Remove(MaxPlayersIntKey);
                if(max is int n) table[MaxPlayersKey]=(byte)(n<0?0:n>255?255:n);
            }
            if(op.TryGetValue(RoomFlagsKey,out object flags) && flags is int f)
            {
                table[IsOpenKey]=(f&OpenFlag)!=0;
                table[IsVisibleKey]=(f&VisibleFlag)!=0;
            }
        }
    }
}
