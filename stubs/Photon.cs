// Stand-in for Photon (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), the game's network
// layer: there is no network here. PhotonView.RPC runs the named [PunRPC] method on its own object
// for All, passing who sent it, and keeps each call it sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public bool IsMasterClient;

        public Player(bool isMasterClient) => IsMasterClient = isMasterClient;
    }
}

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// One RPC as it was sent.
    /// </summary>
    public record EventData(string Method, global::Photon.Pun.RpcTarget Target, object[] Parameters);
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;

        public PhotonMessageInfo(Player sender) => Sender = sender;
    }

    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static Player LocalPlayer = new(true);

        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
    }

    public class PhotonView : MonoBehaviour
    {
        public List<EventData> Sent = new();

        private MonoBehaviour[] cache;

        public void RefreshRpcMonoBehaviourCache() => cache = gameObject.components.OfType<MonoBehaviour>().ToArray();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Sent.Add(new EventData(methodName, target, parameters));
            if (target == RpcTarget.Others) return;
            foreach (MonoBehaviour behaviour in cache ?? gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || !method.IsDefined(typeof(PunRPC))) continue;
                object[] arguments = method.GetParameters().Length > parameters.Length ? parameters.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer)).ToArray() : parameters;
                method.Invoke(behaviour, arguments);
            }
        }
    }
}
