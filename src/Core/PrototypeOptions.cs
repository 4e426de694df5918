using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RoundsP2P.Core
{
    /// <summary>
    /// One session's settings, checked as the config descriptions state: both addresses IPv4
    /// dotted quads, a non-empty room of ASCII letters/digits/-/_, UDP ports 1..65535 that
    /// differ, a timeout of 1..120 seconds. A violation throws ArgumentException whose message
    /// the panel shows after "ERROR:".
    /// </summary>
    public sealed class PrototypeOptions
    {
        public PrototypeRole Role { get; }
        public string HostAddress { get; }
        public string AdvertisedAddress { get; }
        public string RoomName { get; }
        public int MasterPort { get; }
        public int GamePort { get; }
        public double TimeoutSeconds { get; }

        public PrototypeOptions(PrototypeRole role,string hostAddress,string advertisedAddress,string roomName,int masterPort,int gamePort,double timeoutSeconds)
        {
            if(!Enum.IsDefined(typeof(PrototypeRole),role)) throw new ArgumentException("Unknown role "+role+"; use Disabled, Host or Client.");
            Role=role;
            HostAddress=Ipv4(hostAddress,"Host address");
            AdvertisedAddress=Ipv4(advertisedAddress,"Advertised address");
            if(string.IsNullOrEmpty(roomName) || !Regex.IsMatch(roomName,"^[A-Za-z0-9_-]+\\z")) throw new ArgumentException("Room name '"+roomName+"' must be non-empty ASCII letters, digits, '-' or '_'.");
            RoomName=roomName;
            MasterPort=Port(masterPort,"Master port");
            GamePort=Port(gamePort,"Game port");
            if(masterPort==gamePort) throw new ArgumentException("Master and game ports must differ (both "+masterPort+").");
            // The negated range test also rejects NaN.
            if(!(timeoutSeconds>=1 && timeoutSeconds<=120)) throw new ArgumentException("Timeout "+timeoutSeconds.ToString(CultureInfo.InvariantCulture)+" s is outside 1..120 seconds.");
            TimeoutSeconds=timeoutSeconds;
        }

        /// <summary>Four decimal parts 0..255, nothing else (IPAddress.Parse would also take "1" or hex).</summary>
        private static string Ipv4(string value,string label)
        {
            string[] parts=(value??string.Empty).Trim().Split('.');
            if(parts.Length!=4 || Array.Exists(parts,p=>p.Length==0 || p.Length>3 || !Regex.IsMatch(p,"^[0-9]+\\z") || int.Parse(p,CultureInfo.InvariantCulture)>255))
                throw new ArgumentException(label+" '"+value+"' is not an IPv4 address (four numbers 0-255, e.g. 192.168.1.20).");
            return string.Join(".",parts);
        }
        private static int Port(int value,string label)
        {
            if(value<1 || value>65535) throw new ArgumentException(label+" "+value+" is outside 1..65535.");
            return value;
        }
    }
}
