// Stand-in for Photon PUN 2 (the network library) and, in one process, its server's part. Offline mode
// gives a room in which the local client is actor 1 and master; members marked "stand-in only" put
// the client in a room beside other actors, deliver their events and record what the client sends.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; internal set; }
        public object CustomData { get; internal set; }
        public int Sender { get; internal set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public class Player
    {
        public int ActorNumber { get; }
        internal Player(int actorNumber) => ActorNumber = actorNumber;
    }

    /// <summary>Stand-in only: an event this client sent that reaches other actors.</summary>
    public sealed record SentEvent(byte Code, object Payload, ReceiverGroup Receivers, int[] TargetActors);

    public class LoadBalancingClient
    {
        private readonly Queue<EventData> _incoming = new Queue<EventData>();
        internal readonly List<object> Targets = new List<object>();

        /// <summary>Stand-in only: what this client sent to other actors, oldest first.</summary>
        public List<SentEvent> Sent { get; } = new List<SentEvent>();

        /// <summary>Stand-in only: the server hands on an event from another actor; the client dispatches it on its next service call.</summary>
        public void DeliverEvent(byte code, object customData, int senderActor) =>
            _incoming.Enqueue(new EventData { Code = code, CustomData = customData, Sender = senderActor });

        internal void DispatchIncomingCommands()
        {
            while (_incoming.Count > 0) Dispatch(_incoming.Dequeue());
        }

        internal void Dispatch(EventData ev)
        {
            foreach (var cb in Targets.ToList().OfType<IOnEventCallback>()) cb.OnEvent(ev);
        }
    }
}

namespace Photon.Pun
{
    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
    }

    /// <summary>The client's service loop: dispatches what the server delivered, each fixed step.</summary>
    internal sealed class PhotonHandler : MonoBehaviour
    {
        private void FixedUpdate() => PhotonNetwork.NetworkingClient.DispatchIncomingCommands();
    }

    public static class PhotonNetwork
    {
        private static bool _connected;
        private static List<int> _actors;
        private static PhotonHandler _handler;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool OfflineMode { get; set; }
        public static bool IsConnected => OfflineMode || _connected;
        public static bool IsConnectedAndReady => IsConnected;
        public static bool InRoom => _actors != null;
        public static Player LocalPlayer { get; private set; } = new Player(-1);
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => InRoom && MasterClient.ActorNumber == LocalPlayer.ActorNumber;

        public static void AddCallbackTarget(object target)
        {
            if (!NetworkingClient.Targets.Contains(target)) NetworkingClient.Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => NetworkingClient.Targets.Remove(target);

        /// <summary>In offline mode, a room with the local client as actor 1 and master.</summary>
        public static bool CreateRoom(string roomName)
        {
            if (!OfflineMode || InRoom) return false;
            Join(1, 1, new int[0]);
            return true;
        }

        /// <summary>Stand-in only: the server puts the local client in a room as actor localActor beside others, with the given master.</summary>
        public static void JoinRoom(int localActor, int masterActor, params int[] otherActors)
        {
            _connected = true;
            Join(localActor, masterActor, otherActors);
        }

        private static void Join(int localActor, int masterActor, int[] otherActors)
        {
            _actors = otherActors.Append(localActor).ToList();
            LocalPlayer = new Player(localActor);
            MasterClient = new Player(masterActor);
            if (!_handler)
            {
                var go = new GameObject("PhotonMono");
                Object.DontDestroyOnLoad(go);
                _handler = go.AddComponent<PhotonHandler>();
            }
            foreach (var cb in NetworkingClient.Targets.ToList().OfType<MonoBehaviourPunCallbacks>()) cb.OnJoinedRoom();
        }

        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            _actors = null;
            MasterClient = null;
            LocalPlayer = new Player(-1);
            foreach (var cb in NetworkingClient.Targets.ToList().OfType<MonoBehaviourPunCallbacks>()) cb.OnLeftRoom();
            return true;
        }

        /// <summary>Leaves the room, if in one, and ends the connection, offline mode included.</summary>
        public static void Disconnect()
        {
            LeaveRoom();
            _connected = false;
            OfflineMode = false;
        }

        /// <summary>Reaches the local client's event targets at once when the receivers include it; what reaches other actors is recorded.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            int local = LocalPlayer.ActorNumber;
            var targets = raiseEventOptions.TargetActors;
            bool toLocal, toOthers;
            if (targets != null) { toLocal = targets.Contains(local); toOthers = targets.Any(a => a != local); }
            else switch (raiseEventOptions.Receivers)
            {
                case ReceiverGroup.All: toLocal = true; toOthers = _actors.Count > 1; break;
                case ReceiverGroup.MasterClient: toLocal = IsMasterClient; toOthers = !IsMasterClient; break;
                default: toLocal = false; toOthers = _actors.Count > 1; break;
            }
            if (toOthers) NetworkingClient.Sent.Add(new SentEvent(eventCode, eventContent, raiseEventOptions.Receivers, targets));
            if (toLocal) NetworkingClient.Dispatch(new EventData { Code = eventCode, CustomData = eventContent, Sender = local });
            return true;
        }
    }
}
