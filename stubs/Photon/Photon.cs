// Stand-in for Photon PUN (Photon.Pun): PhotonNetwork, PhotonView, RpcTarget and PunRPC. There is no server:
// a room is a file in a folder that the setting PUN_ROOM_FOLDER names (by default the system's temp folder).
// The master client writes each room-object instantiation and each RPC to the others into it with the game
// time it was made at; a client that joins the room later is handed each record at that same game time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        Others = 1
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public object[] InstantiationData { get; set; }

        /// <summary>Room and scene objects belong to the master client; outside a room everything is one's own.</summary>
        public bool IsMine
        {
            get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
        }

        /// <summary>In a room the call goes to the other players (RpcTarget.Others, the only target here).</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SendRpc(this, methodName, parameters ?? new object[0]);
        }

        public static PhotonView Find(int viewID)
        {
            return UnityEngine.Object.FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
        }
    }

    public static class PhotonNetwork
    {
        private static readonly Queue<string[]> Incoming = new Queue<string[]>();
        private static string _roomFile;

        public static bool InRoom { get; private set; }
        public static bool IsMasterClient { get; private set; }

        private static string RoomPath(string roomName)
        {
            string folder = Environment.GetEnvironmentVariable("PUN_ROOM_FOLDER");
            return Path.Combine(string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder, "pun-room-" + roomName + ".txt");
        }

        /// <summary>Opens a new, empty room; this process becomes its master client.</summary>
        public static bool CreateRoom(string roomName)
        {
            // The room is entered at once: InRoom and IsMasterClient are true on return, whereas
            // PUN only sends the request and enters the room after the server answers.
            if (InRoom) { return false; }
            _roomFile = RoomPath(roomName);
            File.WriteAllText(_roomFile, string.Empty);
            InRoom = true;
            IsMasterClient = true;
            return true;
        }

        /// <summary>Joins a room the master client made; false when there is none by that name.</summary>
        public static bool JoinRoom(string roomName)
        {
            string path = RoomPath(roomName);
            // Joining is immediate too, and an absent room gives false here; in PUN the return
            // value only tells whether the request went out, and a missing room is reported later
            // through a callback.
            if (InRoom || !File.Exists(path)) { return false; }
            _roomFile = path;
            foreach (string line in File.ReadAllLines(path).Where(l => l.Length > 0))
            {
                Incoming.Enqueue(line.Split('\t'));
            }
            InRoom = true;
            IsMasterClient = false;
            new GameObject("PhotonMono").AddComponent<PhotonHandler>();
            return true;
        }

        public static bool LeaveRoom()
        {
            bool wasInRoom = InRoom;
            InRoom = false;
            IsMasterClient = false;
            Incoming.Clear();
            _roomFile = null;
            return wasInRoom;
        }

        /// <summary>Master client only: loads the prefab from Resources, gives its view a new ViewID and the data.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom || !IsMasterClient)
            {
                Console.WriteLine("[PUN] InstantiateRoomObject can only be called by the master client in a room.");
                return null;
            }

            // The new ViewID is one above the highest on any PhotonView, so a level using 1, 2, 10
            // and 30 gives 31; PUN allocates room-object IDs by its own scheme instead.
            int viewId = Resources.FindObjectsOfTypeAll(typeof(PhotonView)).Cast<PhotonView>().Select(v => v.ViewID).DefaultIfEmpty(0).Max() + 1;
            GameObject spawned = Spawn(prefabName, position, rotation, viewId, data);
            if (spawned != null)
            {
                List<object> fields = new List<object> { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w };
                fields.AddRange(data ?? new object[0]);
                Record("instantiate", viewId, prefabName, fields);
            }
            return spawned;
        }

        internal static void SendRpc(PhotonView view, string methodName, object[] parameters)
        {
            if (InRoom)
            {
                Record("rpc", view.ViewID, methodName, parameters);
            }
        }

        /// <summary>Hands the client each record whose game time has come.</summary>
        internal static void Dispatch()
        {
            while (InRoom && Incoming.Count > 0 && ParseFloat(Incoming.Peek()[0]) <= Time.unscaledTime)
            {
                string[] record = Incoming.Dequeue();
                int viewId = int.Parse(record[2], CultureInfo.InvariantCulture);
                object[] values = record.Skip(4).Select(Decode).ToArray();
                if (record[1] == "instantiate")
                {
                    Vector3 position = new Vector3((float)values[0], (float)values[1], (float)values[2]);
                    Quaternion rotation = new Quaternion((float)values[3], (float)values[4], (float)values[5], (float)values[6]);
                    Spawn(record[3], position, rotation, viewId, values.Length > 7 ? values.Skip(7).ToArray() : null);
                    Console.WriteLine("[PUN] Received room object '" + record[3] + "' with ViewID " + viewId + ".");
                }
                else
                {
                    PhotonView view = PhotonView.Find(viewId);
                    if (view == null)
                    {
                        Console.WriteLine("[PUN] Received RPC '" + record[3] + "' for PhotonView " + viewId + ", which does not exist here.");
                        continue;
                    }
                    Invoke(view, record[3], values);
                }
            }
        }

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int viewId, object[] data)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                Console.WriteLine("[PUN] Could not find the prefab '" + prefabName + "' in Resources.");
                return null;
            }

            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView view = spawned.GetComponent<PhotonView>();
            if (view != null)
            {
                view.ViewID = viewId;
                view.InstantiationData = data;
            }
            return spawned;
        }

        private static void Invoke(PhotonView view, string methodName, object[] parameters)
        {
            bool found = false;
            foreach (MonoBehaviour behaviour in view.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.gameObject == view.gameObject))
            {
                for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
                {
                    MethodInfo method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), false) && m.GetParameters().Length == parameters.Length);
                    if (method != null)
                    {
                        method.Invoke(behaviour, parameters);
                        found = true;
                        break;
                    }
                }
            }
            if (!found)
            {
                Console.WriteLine("[PUN] PhotonView " + view.ViewID + " has no [PunRPC] method '" + methodName + "' taking " + parameters.Length + " argument(s).");
            }
        }

        private static void Record(string kind, int viewId, string name, IEnumerable<object> values)
        {
            IEnumerable<string> fields = new[] { Time.unscaledTime.ToString("R", CultureInfo.InvariantCulture), kind, viewId.ToString(CultureInfo.InvariantCulture), name }
                .Concat(values.Select(Encode));
            File.AppendAllText(_roomFile, string.Join("\t", fields) + "\n");
        }

        private static string Encode(object value)
        {
            if (value is float) { return "f:" + ((float)value).ToString("R", CultureInfo.InvariantCulture); }
            if (value is int) { return "i:" + ((int)value).ToString(CultureInfo.InvariantCulture); }
            if (value is bool) { return "b:" + value; }
            if (value is string) { return "s:" + Uri.EscapeDataString((string)value); }
            if (value == null) { return "n:"; }
            throw new NotSupportedException("The room stand-in sends float, int, bool and string values, not " + value.GetType().Name + ".");
        }

        private static object Decode(string field)
        {
            string text = field.Substring(2);
            switch (field[0])
            {
                case 'f': return ParseFloat(text);
                case 'i': return int.Parse(text, CultureInfo.InvariantCulture);
                case 'b': return bool.Parse(text);
                case 's': return Uri.UnescapeDataString(text);
                default: return null;
            }
        }

        private static float ParseFloat(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Hands incoming room records on once a frame, as PUN's own handler object does.</summary>
    internal sealed class PhotonHandler : MonoBehaviour
    {
        private void Update()
        {
            PhotonNetwork.Dispatch();
        }
    }
}
