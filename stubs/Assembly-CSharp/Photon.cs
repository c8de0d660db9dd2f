// Stand-in for the Photon networking (PUN classic) the game ships: offline unless the host joins a
// room; remote players are added and removed by the host-facing calls at the end of PhotonNetwork.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    // Photon's Hashtable: a dictionary whose indexer gives null for a missing key.
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = value; }
        }
    }
}

// In the global namespace, so code importing System.Collections and ExitGames.Client.Photon can
// say Hashtable without ambiguity.
public class Hashtable : ExitGames.Client.Photon.Hashtable
{
}

public class PhotonPlayer
{
    public PhotonPlayer(int id, string nickName)
    {
        ID = id;
        NickName = nickName;
    }

    public int ID { get; private set; }
    public string NickName { get; set; }
    public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();

    // A null value removes the property, as Photon does.
    public void SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet,
        ExitGames.Client.Photon.Hashtable expectedValues = null, bool webForward = false)
    {
        if (propertiesToSet == null) return;
        foreach (KeyValuePair<object, object> pair in propertiesToSet)
        {
            if (pair.Value == null) CustomProperties.Remove(pair.Key);
            else CustomProperties[pair.Key] = pair.Value;
        }
    }

    public override string ToString()
    {
        return "#" + ID.ToString("00") + " '" + NickName + "'";
    }
}

public static class PhotonNetwork
{
    private static readonly List<PhotonPlayer> s_players = new List<PhotonPlayer>();
    private static int s_lastId = 1;

    public static PhotonPlayer player { get; private set; } = new PhotonPlayer(1, "Player");
    public static PhotonPlayer masterClient { get; private set; }
    public static bool inRoom { get; private set; }
    // Offline the local player is its own master.
    public static bool isMasterClient { get { return !inRoom || masterClient == player; } }
    public static bool isNonMasterClientInRoom { get { return inRoom && !isMasterClient; } }
    public static PhotonPlayer[] playerList { get { return inRoom ? s_players.ToArray() : new[] { player }; } }
    public static PhotonPlayer[] otherPlayers { get { return s_players.Where(p => p != player).ToArray(); } }

    // Only the master client can close another player's connection.
    public static bool CloseConnection(PhotonPlayer kickPlayer)
    {
        if (!isMasterClient || kickPlayer == null || kickPlayer == player || !s_players.Contains(kickPlayer)) return false;
        Debug.Log("[Photon] Closing the connection of " + kickPlayer + ".");
        RemovePlayer(kickPlayer);
        return true;
    }

    // ---- Host-facing, not Photon's: what the server would report ----

    // Joins a room as its host, or as a guest of a remote host; raises the loader's OnJoinedRoom.
    public static void JoinRoom(bool asHost)
    {
        s_players.Clear();
        s_players.Add(player);
        masterClient = player;
        inRoom = true;
        if (!asHost)
        {
            masterClient = new PhotonPlayer(++s_lastId, "Host");
            s_players.Insert(0, masterClient);
        }
        if (NetworkLevelLoader.Instance != null) NetworkLevelLoader.Instance.OnJoinedRoom();
    }

    public static void LeaveRoom()
    {
        s_players.Clear();
        masterClient = null;
        inRoom = false;
    }

    // A remote player joins the room (which the host opens first if need be).
    public static PhotonPlayer AddRemotePlayer(string nickName, ExitGames.Client.Photon.Hashtable props)
    {
        if (!inRoom) JoinRoom(true);
        var remote = new PhotonPlayer(++s_lastId, nickName);
        remote.SetCustomProperties(props);
        s_players.Add(remote);
        if (NetworkLevelLoader.Instance != null) NetworkLevelLoader.Instance.OnPhotonPlayerConnected(remote);
        return remote;
    }

    // A remote player leaves; if it was the master, the local player takes over.
    public static void RemovePlayer(PhotonPlayer remote)
    {
        if (!s_players.Remove(remote)) return;
        if (masterClient == remote) masterClient = player;
        Debug.Log("[Photon] " + remote + " left the room.");
    }
}

public class PhotonView : MonoBehaviour
{
    public int viewID;
    public int ownerId;
}
