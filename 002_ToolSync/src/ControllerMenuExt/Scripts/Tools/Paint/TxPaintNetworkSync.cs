/*
 * Relays paint-tool events from one player's hand to the matching tool on every other client:
 * activation, starting and stopping painting, paint and brush color changes, and paint removal. A
 * public method finds the hand's network id and passes it to a CallCmd method. That method either
 * serializes the arguments and sends them to the server, or calls the Cmd method directly when
 * this instance is also the server. The server-side Cmd method checks the id and calls a CallRpc
 * method, which broadcasts to all clients. On each client, the Rpc method finds the hand's paint
 * tool and forwards the change to its TxPaintToolController. The static constructor registers the
 * Invoke handlers that read each incoming message under the integer keys the senders write, so
 * each writer and its reader must keep the same argument order.
 */
namespace ControllerMenuExt.Scripts.Tools.Paint
{
    using Valve.VR.InteractionSystem;
    using UnityEngine;
    using UnityEngine.Networking;

    using ControllerMenuExt.Scripts.SyncInterfaces;
    using ControllerMenuExt.Scripts.Tools;

    /// <summary>
    /// Adds only the paint-specific message paths on top of the hand and tool lookups inherited
    /// from TxNetworkToolSync, and keeps no instance state of its own.
    /// </summary>
    public class TxPaintNetworkSync : TxNetworkToolSync, ITxPaintNetworkSync
    {
        /// <summary>
        /// Unlike the other public methods, activation uses the inherited CallCmdActivateTool with
        /// PAINT_TOOL as the tool type rather than a command defined in this class.
        /// </summary>
        public void ActivateNetworkPaint(Hand.HandType handType, bool activate)
        {
            // An empty id means the hand has no network identity to address, so the call is logged
            // and dropped; the server-side Cmd check would discard it anyway.
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty()) {
                print("[Error] ActivateNetworkPaint: Hand network id is missing.");
                return;
            }

            CallCmdActivateTool(handNetId, TxToolType.PAINT_TOOL, activate);
        }

        /// <summary>
        /// The activate flag is passed through unchanged until it reaches
        /// TxPaintToolController.StartPainting on each remote copy of this player.
        /// </summary>
        public void StartNetworkPaint(Hand.HandType handType, bool activate)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty())
            {
                print("[Error] StartNetworkPaint: Hand network id is missing.");
                return;
            }

            CallCmdStartPaint(handNetId, TxToolType.PAINT_TOOL, activate);
        }

        /// <summary>
        /// Paint color and brush color travel as separate messages and end in separate controller
        /// methods (UpdatePaintColor and UpdateBrushColor), so changing one never touches the
        /// other.
        /// </summary>
        public void UpdateNetworkPaintColor(Hand.HandType handType, Color newColor)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty())
            {
                print("[Error] UpdateNetworkPaintColor: Hand network id is missing.");
                return;
            }

            CallCmdUpdatePaintColor(handNetId, newColor);
        }

        public void UpdateNetworkBrushColor(Hand.HandType handType, Color newColor)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty())
            {
                print("[Error] UpdateNetworkBrushColor: Hand network id is missing.");
                return;
            }

            CallCmdUpdateBrushColor(handNetId, newColor);
        }

        /// <summary>
        /// Removal carries only the hand id and the tool type, with no flag or value.
        /// </summary>
        public void RemoveNetworkPaint(Hand.HandType handType)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty()) {
                print("[Error] RemoveNetworkPaint: Hand network id is missing.");
                return;
            }

            CallCmdRemovePaint(handNetId, TxToolType.PAINT_TOOL);
        }

        /// <summary>
        /// Runs on the server. It is reached either from InvokeCmdCmdStartPaint after a client's
        /// message arrives, or directly from CallCmdStartPaint when the caller is the host. The id
        /// is checked again because here it comes from the network, not from GetHandNetworkID.
        /// </summary>
        [Command]
        private void CmdStartPaint(NetworkInstanceId handNetId, TxToolType toolType, bool activate)
        {
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdStartPaint: Tool activation failed. Hand Network id is empty.");
                return;
            }

            CallRpcStartPaint(handNetId, activate);
        }

        /// <summary>
        /// Server-side relay for removal: after the empty-id check it broadcasts only the hand id
        /// to every client.
        /// </summary>
        [Command]
        private void CmdRemovePaint(NetworkInstanceId handNetId, TxToolType toolType)
        {
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdRemovePaint: Painting removal failed. Hand Network id is empty.");
                return;
            }

            CallRpcRemovePaint(handNetId);
        }

        /// <summary>
        /// Server-side relay for the paint color; the Color is passed on unchanged to the RPC.
        /// </summary>
        [Command]
        private void CmdUpdatePaintColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdUpdatePaintColor: Paint color update failed. Hand Network id is empty.");
                return;
            }

            CallRpcUpdatePaintColor(handNetId, newColor);
        }

        /// <summary>
        /// Server-side relay for the brush color, built the same way as CmdUpdatePaintColor but
        /// ending in a different RPC and controller method.
        /// </summary>
        [Command]
        private void CmdUpdateBrushColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdUpdateBrushColor: Brush color update  failed. Hand Network id is empty.");
                return;
            }

            CallRpcUpdateBrushColor(handNetId, newColor);
        }

        /// <summary>
        /// Runs on every client's copy of this player object once the server broadcasts.
        /// </summary>
        [ClientRpc]
        protected void RpcStartPaint(NetworkInstanceId handNetId, bool activate)
        {            
            // On the client that owns this player, isLocalPlayer is true and the call stops here.
            // Only the other clients' copies look up the hand's paint tool and apply the change.
            if (isLocalPlayer) {
                return;
            }

            // GetNetworkTool resolves the tool held by the given hand; a null result is only
            // logged, so a client that cannot find the tool simply misses this update.
            GameObject tool = GetNetworkTool(handNetId, TxToolType.PAINT_TOOL);
            if (tool != null) {
                tool.GetComponent<TxPaintToolController>().StartPainting(activate);            
            }
            else {
                print("[Error] RpcStartPaint: Painting Start/Stop failed. Tool object is missing.");
            }
        }

        /// <summary>
        /// Applies a paint color change on remote copies, with the same local-player skip and
        /// null-tool logging as RpcStartPaint.
        /// </summary>
        [ClientRpc]
        protected void RpcUpdatePaintColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (isLocalPlayer) {
                return;
            }

            GameObject tool = GetNetworkTool(handNetId, TxToolType.PAINT_TOOL);
            if (tool != null) { 
                tool.GetComponent<TxPaintToolController>().UpdatePaintColor(newColor);
            }
            else {
                print("[Error] RpcUpdatePaintColor: Paint tool color update failed. Tool object is missing.");
            }
        }

        /// <summary>
        /// Applies a brush color change on remote copies; only the controller method differs from
        /// RpcUpdatePaintColor.
        /// </summary>
        [ClientRpc]
        protected void RpcUpdateBrushColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (isLocalPlayer) {
                return;
            }

            GameObject tool = GetNetworkTool(handNetId, TxToolType.PAINT_TOOL);
            if (tool != null)
            {
                tool.GetComponent<TxPaintToolController>().UpdateBrushColor(newColor);
            }
            else {
                print("[Error] RpcUpdateBrushColor: Paint tool brush color update failed. Tool object is missing.");
            }
        }

        /// <summary>
        /// Clears the painting on remote copies; it takes no value beyond the hand id.
        /// </summary>
        [ClientRpc]
        protected void RpcRemovePaint(NetworkInstanceId handNetId)
        {
            if (isLocalPlayer) {
                return;
            }

            GameObject tool = GetNetworkTool(handNetId, TxToolType.PAINT_TOOL);
            if (tool != null) {
                tool.GetComponent<TxPaintToolController>().RemovePaint();
            }
            else {
                print("[Error] RpcRemovePaint: Paining removal failed. Tool object is missing.");
            }
        }

        private void UNetVersion() {}

        /// <summary>
        /// Registered in the static constructor as the server handler for the kCmdCmdStartPaint
        /// key. It reads the arguments back in exactly the order CallCmdStartPaint wrote them:
        /// network id, Int32 tool type, then Boolean. Swapping any read would shift every later
        /// value.
        /// </summary>
        protected static void InvokeCmdCmdStartPaint(NetworkBehaviour obj, NetworkReader reader)
        {
            // Rejects the message when no server is running, so the Cmd body only ever executes on
            // a server.
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStartPaint called on client.");
                return;
            }
            ((TxPaintNetworkSync)obj).CmdStartPaint(reader.ReadNetworkId(), (TxToolType)reader.ReadInt32(), reader.ReadBoolean());
        }

        /// <summary>
        /// Reads the id and then the Int32 tool type, matching the two values CallCmdRemovePaint
        /// writes after the object's netId.
        /// </summary>
        protected static void InvokeCmdCmdRemovePaint(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRemovePaint called on client.");
                return;
            }
            ((TxPaintNetworkSync)obj).CmdRemovePaint(reader.ReadNetworkId(), (TxToolType)reader.ReadInt32());
        }

        /// <summary>
        /// Reads a network id followed by a Color, the same layout that CallCmdUpdatePaintColor
        /// writes.
        /// </summary>
        protected static void InvokeCmdCmdUpdatePaintColor(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdUpdatePaintColor called on client.");
                return;
            }
            ((TxPaintNetworkSync)obj).CmdUpdatePaintColor(reader.ReadNetworkId(), reader.ReadColor());
        }

        protected static void InvokeCmdCmdUpdateBrushColor(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdUpdateBrushColor called on client.");
                return;
            }
            ((TxPaintNetworkSync)obj).CmdUpdateBrushColor(reader.ReadNetworkId(), reader.ReadColor());
        }

        /// <summary>
        /// Client-side sender for the start/stop command. It refuses to run without an active
        /// client.
        /// </summary>
        public void CallCmdStartPaint(NetworkInstanceId handNetId, TxToolType toolType, bool activate)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdStartPaint called on server.");
                return;
            }

            // On a host, the client and server share this process, so the Cmd method runs directly
            // and nothing is serialized or sent.
            if (isServer)
            {
                CmdStartPaint(handNetId, toolType, activate);
                return;
            }

            // The message starts with two shorts, then the packed command key that the server uses
            // to find InvokeCmdCmdStartPaint. The second short differs from the one used in the
            // RPC senders.
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdStartPaint);
            // This object's own netId lets the receiving side locate the same behaviour instance
            // before the handler reads the remaining arguments.
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            // The enum is written as an int, and the reader casts it back from ReadInt32; both
            // sides must keep this width.
            networkWriter.Write((int)toolType);
            networkWriter.Write(activate);
            // Sends on channel 0, the same channel every sender in this class uses.
            SendCommandInternal(networkWriter, 0, "CmdStartPaint");
        }

        /// <summary>
        /// Same send path as CallCmdStartPaint, but its payload is only the hand id and the tool
        /// type.
        /// </summary>
        public void CallCmdRemovePaint(NetworkInstanceId handNetId, TxToolType toolType)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdRemovePaint called on server.");
                return;
            }

            if (isServer)
            {
                CmdRemovePaint(handNetId, toolType);
                return;
            }

            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdRemovePaint);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write((int)toolType);
            SendCommandInternal(networkWriter, 0, "CmdRemovePaint");
        }

        /// <summary>
        /// Same send path, with a Color written last, which InvokeCmdCmdUpdatePaintColor reads back
        /// with ReadColor.
        /// </summary>
        public void CallCmdUpdatePaintColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdUpdatePaintColor called on server.");
                return;
            }

            if (isServer)
            {
                CmdUpdatePaintColor(handNetId, newColor);
                return;
            }

            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdUpdatePaintColor);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write(newColor);
            SendCommandInternal(networkWriter, 0, "CmdUpdatePaintColor");
        }

        /// <summary>
        /// Mirrors CallCmdUpdatePaintColor but uses the brush color key, so the server routes it to
        /// CmdUpdateBrushColor.
        /// </summary>
        public void CallCmdUpdateBrushColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdUpdateBrushColor called on server.");
                return;
            }

            if (isServer)
            {
                CmdUpdateBrushColor(handNetId, newColor);
                return;
            }

            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdUpdateBrushColor);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write(newColor);
            SendCommandInternal(networkWriter, 0, "CmdUpdateBrushColor");
        }

        /// <summary>
        /// Client-side dispatch for the broadcast, registered under kRpcRpcStartPaint. It reads the
        /// id and the Boolean in the order CallRpcStartPaint wrote them.
        /// </summary>
        protected static void InvokeRpcRpcStartPaint(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcStartPaint called on server.");
                return;
            }
            ((TxPaintNetworkSync)obj).RpcStartPaint(reader.ReadNetworkId(), reader.ReadBoolean());
        }

        /// <summary>
        /// Reads the id and then the Color for the paint color RPC.
        /// </summary>
        protected static void InvokeRpcRpcUpdatePaintColor(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcUpdatePaintColor called on server.");
                return;
            }
            ((TxPaintNetworkSync)obj).RpcUpdatePaintColor(reader.ReadNetworkId(), reader.ReadColor());
        }

        /// <summary>
        /// Reads the id and then the Color for the brush color RPC.
        /// </summary>
        protected static void InvokeRpcRpcUpdateBrushColor(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcUpdateBrushColor called on server.");
                return;
            }
            ((TxPaintNetworkSync)obj).RpcUpdateBrushColor(reader.ReadNetworkId(), reader.ReadColor());
        }

        /// <summary>
        /// Reads only the hand id, matching CallRpcRemovePaint.
        /// </summary>
        protected static void InvokeRpcRpcRemovePaint(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcRemovePaint called on server.");
                return;
            }
            ((TxPaintNetworkSync)obj).RpcRemovePaint(reader.ReadNetworkId());
        }

        /// <summary>
        /// Server-only broadcaster called from CmdStartPaint. It builds the same kind of message as
        /// the command senders but with the RPC key and its own second header short, and sends it
        /// with SendRPCInternal to the clients.
        /// </summary>
        public void CallRpcStartPaint(NetworkInstanceId handNetId, bool activate)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("RPC Function RpcStartPaint called on client.");
                return;
            }
            // Unlike the command senders there is no host shortcut here. The message is always
            // serialized, so a host's own client receives it too and relies on the isLocalPlayer
            // check.
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kRpcRpcStartPaint);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write(activate);
            SendRPCInternal(networkWriter, 0, "RpcStartPaint");
        }

        /// <summary>
        /// Broadcasts the paint color, writing the id and then the Color for
        /// InvokeRpcRpcUpdatePaintColor.
        /// </summary>
        public void CallRpcUpdatePaintColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("RPC Function RpcUpdatePaintColor called on client.");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kRpcRpcUpdatePaintColor);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write(newColor);
            SendRPCInternal(networkWriter, 0, "RpcUpdatePaintColor");
        }

        /// <summary>
        /// Broadcasts the brush color with the same layout as the paint color RPC but under its own
        /// key.
        /// </summary>
        public void CallRpcUpdateBrushColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("RPC Function RpcUpdateBrushColor called on client.");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kRpcRpcUpdateBrushColor);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write(newColor);
            SendRPCInternal(networkWriter, 0, "RpcUpdateBrushColor");
        }

        /// <summary>
        /// Broadcasts removal with only the hand id after the object's netId.
        /// </summary>
        public void CallRpcRemovePaint(NetworkInstanceId handNetId)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("RPC Function RpcRemovePaint called on client.");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kRpcRpcRemovePaint);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            SendRPCInternal(networkWriter, 0, "RpcRemovePaint");
        }

        /// <summary>
        /// Runs once before the type is first used. It assigns each static key and registers the
        /// handler that will receive messages carrying that key. A key written by a CallCmd or
        /// CallRpc method must equal the one registered here for the same method; otherwise
        /// incoming messages will not reach the intended handler.
        /// </summary>
        static TxPaintNetworkSync()
        {
            TxPaintNetworkSync.kCmdCmdStartPaint = -803295701;
            NetworkBehaviour.RegisterCommandDelegate(typeof(TxPaintNetworkSync),
                TxPaintNetworkSync.kCmdCmdStartPaint, new NetworkBehaviour.CmdDelegate(InvokeCmdCmdStartPaint));
            TxPaintNetworkSync.kCmdCmdRemovePaint = -1765447925;
            NetworkBehaviour.RegisterCommandDelegate(typeof(TxPaintNetworkSync),
                TxPaintNetworkSync.kCmdCmdRemovePaint, new NetworkBehaviour.CmdDelegate(InvokeCmdCmdRemovePaint));
            TxPaintNetworkSync.kCmdCmdUpdatePaintColor = 737539357;
            NetworkBehaviour.RegisterCommandDelegate(typeof(TxPaintNetworkSync),
                TxPaintNetworkSync.kCmdCmdUpdatePaintColor, new NetworkBehaviour.CmdDelegate(InvokeCmdCmdUpdatePaintColor));
            TxPaintNetworkSync.kCmdCmdUpdateBrushColor = 2064662465;
            NetworkBehaviour.RegisterCommandDelegate(typeof(TxPaintNetworkSync),
                TxPaintNetworkSync.kCmdCmdUpdateBrushColor, new NetworkBehaviour.CmdDelegate(InvokeCmdCmdUpdateBrushColor));
            TxPaintNetworkSync.kRpcRpcStartPaint = 1355447937;
            NetworkBehaviour.RegisterRpcDelegate(typeof(TxPaintNetworkSync),
                TxPaintNetworkSync.kRpcRpcStartPaint, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcStartPaint));
            TxPaintNetworkSync.kRpcRpcUpdatePaintColor = 366849267;
            NetworkBehaviour.RegisterRpcDelegate(typeof(TxPaintNetworkSync),
                TxPaintNetworkSync.kRpcRpcUpdatePaintColor, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcUpdatePaintColor));
            TxPaintNetworkSync.kRpcRpcUpdateBrushColor = 1693972375;
            NetworkBehaviour.RegisterRpcDelegate(typeof(TxPaintNetworkSync),
                TxPaintNetworkSync.kRpcRpcUpdateBrushColor, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcUpdateBrushColor));
            TxPaintNetworkSync.kRpcRpcRemovePaint = 731095413;
            NetworkBehaviour.RegisterRpcDelegate(typeof(TxPaintNetworkSync),
                TxPaintNetworkSync.kRpcRpcRemovePaint, new NetworkBehaviour.CmdDelegate(InvokeRpcRpcRemovePaint));
            // Registers this behaviour's name with NetworkCRC after all handlers are in place.
            NetworkCRC.RegisterBehaviour("TxPaintNetworkSync", 0);
        }

        /// <summary>
        /// Adds no fields of its own to the serialized state and defers entirely to the base class.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool forceAll)
        {
            return base.OnSerialize(writer, forceAll);
        }

        /// <summary>
        /// Deserialization likewise defers to the base class, matching OnSerialize.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            base.OnDeserialize(reader, initialState);
        }       

        #region Remote Calls

        /// <summary>
        /// Message keys, assigned only in the static constructor and read by the senders when
        /// writing the packed key.
        /// </summary>
        static int kCmdCmdStartPaint;

        static int kCmdCmdRemovePaint;

        static int kCmdCmdUpdatePaintColor;

        static int kCmdCmdUpdateBrushColor;

        /// <summary>
        /// The RPC keys below follow the same rule as the command keys: each value links one sender
        /// to one registered handler.
        /// </summary>
        static int kRpcRpcStartPaint;

        static int kRpcRpcUpdatePaintColor;

        static int kRpcRpcUpdateBrushColor;

        static int kRpcRpcRemovePaint;
        #endregion
    }
}
