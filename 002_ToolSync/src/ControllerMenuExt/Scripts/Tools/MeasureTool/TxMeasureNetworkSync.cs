/*
 * Mirrors the measuring tool of one VR hand onto the other players' machines using Unity's legacy
 * networking. A local call such as ActivateNetworkMeasure gets the hand object from the
 * TxCtrlNetworkSync component on the same GameObject, takes that hand's network id and sends a
 * command to the server. The server relays the command to the clients as an RPC. Each client whose
 * copy is not the local player's finds the hand by id, asks its TxHandController for the tool, and
 * then shows or hides the tool, starts or stops measuring, or shows new distance text. The sending
 * and receiving method pairs must write and read the arguments in the same order: hand id, tool
 * type as an int, then a bool or a string. Initiate must have found TxCtrlNetworkSync before any
 * public method is used, and Update retries it every frame until it does.
 */
using Valve.VR.InteractionSystem;
using SteamVRScripts;
using ControllerMenuExt.Scripts.Controls;
using ControllerMenuExt.Scripts.Tools;
using ControllerMenuExt.Scripts.SyncInterfaces;
using UnityEngine.Networking;
using UnityEngine;

namespace ControllerMenuExt.Scripts.Tools.MeasureTool
{
    public class TxMeasureNetworkSync : NetworkBehaviour, ITxMeasureNetworkSync
    {
        /// <summary>
        /// Set to true only after Initiate has found m_controlManager. Once it is true, Update
        /// stops retrying.
        /// </summary>
        bool m_isInitiated = false;
        /// <summary>
        /// Supplies the hand GameObjects by hand type. It stays null until Initiate finds the
        /// component on this GameObject, and the three public methods dereference it, so they need
        /// a finished Initiate.
        /// </summary>
        TxCtrlNetworkSync m_controlManager;

        // Use this for initialization
        void Start()
        {
            // If the component is not attached yet, this attempt leaves m_isInitiated false and
            // Update tries again each frame.
            Initiate();
        }

        // Update is called once per frame
        void Update()
        {
            if (!m_isInitiated)
            {
                Initiate();
            }
        }

        /// <summary>
        /// Sends the show or hide state of the given hand's measuring tool model. The hand must
        /// carry a NetworkIdentity, because its netId is the hand reference that resolves to the
        /// same object on every machine. If no hand is found, an error is logged and nothing is
        /// sent.
        /// </summary>
        public void ActivateNetworkMeasure(Valve.VR.InteractionSystem.Hand.HandType handType, bool activate)
        {
            GameObject hand = m_controlManager.GetHand(handType);

            if (hand != null)
            {
                NetworkInstanceId handNetId = hand.GetComponent<NetworkIdentity>().netId;
                CallCmdActivateTool(handNetId, TxToolType.MeasureTool, activate);
            }
            else
            {
                print("[Error] ActivateNetworkMeasure: Hand wasn't found.");
            }
        }

        /// <summary>
        /// Sends whether the given hand's measuring tool should start (true) or stop (false)
        /// measuring, using the same hand lookup and id path as ActivateNetworkMeasure.
        /// </summary>
        public void StartNetworkMeasurment(Valve.VR.InteractionSystem.Hand.HandType handType, bool start)
        {
            GameObject hand = m_controlManager.GetHand(handType);

            if (hand != null)
            {
                NetworkInstanceId handNetId = hand.GetComponent<NetworkIdentity>().netId;
                CallCmdStartMeasurment(handNetId, TxToolType.MeasureTool, start);
            }
            else
            {
                print("[Error] StartNetworkMeasure: Hand wasn't found.");
            }
        }

        /// <summary>
        /// Forwards distText unchanged, so remote tools show exactly the string that was measured
        /// locally.
        /// </summary>
        public void UpdateNetworkMeasurmentText(Valve.VR.InteractionSystem.Hand.HandType handType, string distText)
        {
            GameObject hand = m_controlManager.GetHand(handType);

            if (hand != null)
            {
                NetworkInstanceId handNetId = hand.GetComponent<NetworkIdentity>().netId;
                CallCmdUpdateMeasurmentText(handNetId, TxToolType.MeasureTool, distText);
            }
            else
            {
                print("[Error] UpdateNetworkMeasurmentText: Hand wasn't found.");
            }
        }

        #region Remote Methods

        /// <summary>
        /// Runs on the server. An empty hand id is rejected here, so clients never receive an id
        /// they cannot resolve.
        /// </summary>
        [Command]
        protected void CmdActivateTool(NetworkInstanceId handNetId, TxToolType toolType, bool activate)
        {
            if (!handNetId.IsEmpty())
            {
                // Active tool on the other players at the server
                CallRpcActivateTool(handNetId, toolType, activate);
            }
            else
            {
                print("[Error] CmdActivateTool: Tool activation failed. Hand Network id is empty.");
            }
        }

        /// <summary>
        /// Same server-side check as CmdActivateTool, followed by a relay of the start or stop flag
        /// to the clients.
        /// </summary>
        [Command]
        protected void CmdStartMeasurment(NetworkInstanceId handNetId, TxToolType toolType, bool start)
        {
            if (!handNetId.IsEmpty())
            {
                // Tell the other players at the server to start measurement
                CallRpcStartMeasurment(handNetId, toolType, start);
            }
            else
            {
                print("[Error] CmdStartMeasurment: Measurement failed. Hand Network id is empty.");
            }
        }

        /// <summary>
        /// Same server-side check, followed by a relay of the distance text to the clients.
        /// </summary>
        [Command]
        protected void CmdUpdateMeasurmentText(NetworkInstanceId handNetId, TxToolType toolType, string distText)
        {
            if (!handNetId.IsEmpty())
            {
                // Tell the other players at the server to update measurment text
                CallRpcUpdateMeasurmentText(handNetId, toolType, distText);
            }
            else
            {
                print("[Error] CmdUpdateMeasurmentText: Measurement failed. Hand Network id is empty.");
            }
        }

        /// <summary>
        /// Runs on every client. The body is skipped on the local player's own copy of this
        /// behaviour, so only the other players' views of the hand change.
        /// </summary>
        [ClientRpc]
        protected void RpcActivateTool(NetworkInstanceId handNetId, TxToolType toolType, bool activate)
        {
            if (!isLocalPlayer)
            {
                GameObject hand = null;
                GameObject tool = null;
                // Resolves the id to this client's instance of the hand. The result is null if
                // that object is not spawned here, and the method then logs and returns early.
                hand = ClientScene.FindLocalObject(handNetId);

                if (hand != null)
                {
                    // The tool type comes from the sender. The public methods always send
                    // MeasureTool, but the lookup itself accepts any type that GetTool knows.
                    tool = hand.GetComponent<TxHandController>().GetTool(toolType);
                }
                else
                {
                    print("[Error] RpcActivateTool: Measure tool activation failed. Please provide Hand Network id.");
                    return;
                }

                if (tool != null)
                {
                    // Model visibility goes through the general TxToolController. The start and
                    // text RPCs below use TxMeasureToolController instead.
                    tool.GetComponent<TxToolController>().ActivateToolModel(activate);
                }
                else
                {
                    print("[Error] RpcActivateTool: Measure tool activation failed. Tool object is missing.");
                }
            }
        }

        [ClientRpc]
        protected void RpcStartMeasurment(NetworkInstanceId handNetId, TxToolType toolType, bool start)
        {
            if (!isLocalPlayer)
            {
                GameObject hand = null;
                GameObject tool = null;
                hand = ClientScene.FindLocalObject(handNetId);

                if (hand != null)
                {
                    tool = hand.GetComponent<TxHandController>().GetTool(toolType);
                }
                else
                {
                    print("[Error] RpcStartMeasurment: Measurement failed. Please provide Hand Network id.");
                    return;
                }

                if (tool != null)
                {
                    // Remote tools start or stop measuring from the flag only. The distance shown
                    // on them arrives separately through RpcUpdateMeasurmentText.
                    tool.GetComponent<TxMeasureToolController>().StartMeasurment(start);
                }
                else
                {
                    print("[Error] RpcStartMeasurment: Measurement failed. Tool object is missing.");
                }
            }
        }

        [ClientRpc]
        protected void RpcUpdateMeasurmentText(NetworkInstanceId handNetId, TxToolType toolType, string distText)
        {
            if (!isLocalPlayer)
            {
                GameObject hand = null;
                GameObject tool = null;
                hand = ClientScene.FindLocalObject(handNetId);

                if (hand != null)
                {
                    tool = hand.GetComponent<TxHandController>().GetTool(toolType);
                }
                else
                {
                    print("[Error] RpcUpdateMeasurmentText: Measurement test update failed. Please provide Hand Network id.");
                    return;
                }

                if (tool != null)
                {
                    tool.GetComponent<TxMeasureToolController>().UpdateMeasurmentText(distText);
                }
                else
                {
                    print("[Error] RpcUpdateMeasurmentText: Measurement failed. Tool object is missing.");
                }
            }
        }
        #endregion

        /// <summary>
        /// Looks for TxCtrlNetworkSync only on this GameObject, not on parents or children. If it
        /// is absent, the flag stays false.
        /// </summary>
        void Initiate()
        {
            m_controlManager = gameObject.GetComponent<TxCtrlNetworkSync>();

            if (m_controlManager != null)
            {
                m_isInitiated = true;
            }
        }

        #region Autogenerated

        private void UNetVersion()
        {
        }

        /// <summary>
        /// Server-side receiver for CmdActivateTool. It reads the hand id, the tool type as Int32
        /// and the bool in the same order that CallCmdActivateTool writes them, so a change to one
        /// order needs the same change to the other.
        /// </summary>
        protected static void InvokeCmdCmdActivateTool(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdActivateTool called on client.");
                return;
            }
            ((TxMeasureNetworkSync)obj).CmdActivateTool(reader.ReadNetworkId(), (TxToolType)reader.ReadInt32(), reader.ReadBoolean());
        }

        /// <summary>
        /// Receiver for CmdStartMeasurment. Its read order matches the write order in
        /// CallCmdStartMeasurment.
        /// </summary>
        protected static void InvokeCmdCmdStartMeasurment(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdStartMeasurment called on client.");
                return;
            }
            ((TxMeasureNetworkSync)obj).CmdStartMeasurment(reader.ReadNetworkId(), (TxToolType)reader.ReadInt32(), reader.ReadBoolean());
        }

        /// <summary>
        /// Receiver for CmdUpdateMeasurmentText. The last field is read as a string to match the
        /// write in CallCmdUpdateMeasurmentText.
        /// </summary>
        protected static void InvokeCmdCmdUpdateMeasurmentText(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdUpdateMeasurmentText called on client.");
                return;
            }
            ((TxMeasureNetworkSync)obj).CmdUpdateMeasurmentText(reader.ReadNetworkId(), (TxToolType)reader.ReadInt32(), reader.ReadString());
        }

        /// <summary>
        /// Client-side sender for CmdActivateTool. When this instance is also the server (a host),
        /// the command runs directly without serialization.
        /// </summary>
        public void CallCmdActivateTool(NetworkInstanceId handNetId, TxToolType toolType, bool activate)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdActivateTool called on server.");
                return;
            }
            if (isServer)
            {
                CmdActivateTool(handNetId, toolType, activate);
                return;
            }
            // Builds the message header: a short 0, then the message type (5 for commands here, 2
            // for the RPC senders below), then the registered command id.
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdActivateTool);
            // This behaviour's own netId comes before the arguments, so the receiving side can
            // locate the object that the command is invoked on.
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            // The enum is sent as an int and cast back to TxToolType on the receiving side.
            networkWriter.Write((int)toolType);
            networkWriter.Write(activate);
            SendCommandInternal(networkWriter, 0, "CmdActivateTool");
        }

        /// <summary>
        /// Same sending path as CallCmdActivateTool, with the start flag as the last field.
        /// </summary>
        public void CallCmdStartMeasurment(NetworkInstanceId handNetId, TxToolType toolType, bool start)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdStartMeasurment called on server.");
                return;
            }
            if (isServer)
            {
                CmdStartMeasurment(handNetId, toolType, start);
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdStartMeasurment);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write((int)toolType);
            networkWriter.Write(start);
            SendCommandInternal(networkWriter, 0, "CmdStartMeasurment");
        }

        /// <summary>
        /// Same sending path, with the distance text as the last field. The receiver reads it with
        /// ReadString.
        /// </summary>
        public void CallCmdUpdateMeasurmentText(NetworkInstanceId handNetId, TxToolType toolType, string distText)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdUpdateMeasurmentText called on server.");
                return;
            }
            if (isServer)
            {
                CmdUpdateMeasurmentText(handNetId, toolType, distText);
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)kCmdCmdUpdateMeasurmentText);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write((int)toolType);
            networkWriter.Write(distText);
            SendCommandInternal(networkWriter, 0, "CmdUpdateMeasurmentText");
        }

        /// <summary>
        /// Client-side receiver for RpcActivateTool. Its read order matches the writes in
        /// CallRpcActivateTool.
        /// </summary>
        protected static void InvokeRpcRpcActivateTool(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcActivateTool called on server.");
                return;
            }
            ((TxMeasureNetworkSync)obj).RpcActivateTool(reader.ReadNetworkId(), (TxToolType)reader.ReadInt32(), reader.ReadBoolean());
        }

        protected static void InvokeRpcRpcStartMeasurment(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcStartMeasurment called on server.");
                return;
            }
            ((TxMeasureNetworkSync)obj).RpcStartMeasurment(reader.ReadNetworkId(), (TxToolType)reader.ReadInt32(), reader.ReadBoolean());
        }

        protected static void InvokeRpcRpcUpdateMeasurmentText(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("RPC RpcUpdateMeasurmentText called on server.");
                return;
            }
            ((TxMeasureNetworkSync)obj).RpcUpdateMeasurmentText(reader.ReadNetworkId(), (TxToolType)reader.ReadInt32(), reader.ReadString());
        }

        /// <summary>
        /// Server-only sender. It serializes the RPC under its registered id, and SendRPCInternal
        /// delivers it to the clients.
        /// </summary>
        public void CallRpcActivateTool(NetworkInstanceId handNetId, TxToolType toolType, bool activate)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("RPC Function RpcActivateTool called on client.");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kRpcRpcActivateTool);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write((int)toolType);
            networkWriter.Write(activate);
            SendRPCInternal(networkWriter, 0, "RpcActivateTool");
        }

        /// <summary>
        /// Server-only sender for RpcStartMeasurment, with the same field layout as
        /// CallRpcActivateTool.
        /// </summary>
        public void CallRpcStartMeasurment(NetworkInstanceId handNetId, TxToolType toolType, bool start)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("RPC Function RpcStartMeasurment called on client.");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kRpcRpcStartMeasurment);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write((int)toolType);
            networkWriter.Write(start);
            SendRPCInternal(networkWriter, 0, "RpcStartMeasurment");
        }

        /// <summary>
        /// Server-only sender for RpcUpdateMeasurmentText. The text is the last field.
        /// </summary>
        public void CallRpcUpdateMeasurmentText(NetworkInstanceId handNetId, TxToolType toolType, string distText)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("RPC Function RpcUpdateMeasurmentText called on client.");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kRpcRpcUpdateMeasurmentText);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            networkWriter.Write(handNetId);
            networkWriter.Write((int)toolType);
            networkWriter.Write(distText);
            SendRPCInternal(networkWriter, 0, "RpcUpdateMeasurmentText");
        }

        /// <summary>
        /// Runs once per type before first use. It registers each command and RPC id with its
        /// Invoke method so that incoming messages can be dispatched to this class.
        /// </summary>
        static TxMeasureNetworkSync()
        {
            // Each id written by a sender must equal the id registered for its receiver, and every
            // id must be distinct from the others within this type.
            kCmdCmdActivateTool = -1329166214;
            RegisterCommandDelegate(typeof(TxMeasureNetworkSync), kCmdCmdActivateTool, InvokeCmdCmdActivateTool);
            kCmdCmdStartMeasurment = 1433285144;
            RegisterCommandDelegate(typeof(TxMeasureNetworkSync), kCmdCmdStartMeasurment, InvokeCmdCmdStartMeasurment);
            kCmdCmdUpdateMeasurmentText = 1285204490;
            RegisterCommandDelegate(typeof(TxMeasureNetworkSync), kCmdCmdUpdateMeasurmentText, InvokeCmdCmdUpdateMeasurmentText);
            kRpcRpcActivateTool = -1245734064;
            RegisterRpcDelegate(typeof(TxMeasureNetworkSync), kRpcRpcActivateTool, InvokeRpcRpcActivateTool);
            kRpcRpcStartMeasurment = 174401410;
            RegisterRpcDelegate(typeof(TxMeasureNetworkSync), kRpcRpcStartMeasurment, InvokeRpcRpcStartMeasurment);
            kRpcRpcUpdateMeasurmentText = 160859872;
            RegisterRpcDelegate(typeof(TxMeasureNetworkSync), kRpcRpcUpdateMeasurmentText, InvokeRpcRpcUpdateMeasurmentText);
            // Registers the behaviour name for the networking layer's client and server
            // consistency check.
            NetworkCRC.RegisterBehaviour("TxMeasureNetworkSync", 0);
        }

        /// <summary>
        /// The behaviour has no synchronized state, so returning false means no state update is
        /// written.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool forceAll)
        {
            return false;
        }

        /// <summary>
        /// Nothing is read, which matches OnSerialize writing nothing.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
        }

        /// <summary>
        /// Message ids are assigned in the static constructor. They are shared by the sender that
        /// writes them and the receiver registered under them.
        /// </summary>
        static int kCmdCmdActivateTool;
        static int kCmdCmdStartMeasurment;
        static int kCmdCmdUpdateMeasurmentText;
        static int kRpcRpcActivateTool;
        static int kRpcRpcStartMeasurment;
        static int kRpcRpcUpdateMeasurmentText;
        #endregion
    }
}
