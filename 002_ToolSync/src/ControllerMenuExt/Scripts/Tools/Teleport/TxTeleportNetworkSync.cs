/*
 * Mirrors one player's teleport tool onto the other clients through Unity's UNet high-level
 * networking. Each public method maps a hand type to that hand's network id with GetHandNetworkID
 * from the base TxNetworkToolSync, then calls a Command, which runs on the server. The Command
 * checks the id again and sends a ClientRpc to every client. Each Rpc ignores the owning player's
 * own object, looks up the hand's teleport tool with GetNetworkTool, and passes the call to its
 * TxTeleportToolController. Commands can only be sent from a local player object that has
 * authority, so these methods only reach the server when called on that object.
 */
using ControllerMenuExt.Scripts.Tools;
using UnityEngine;
using UnityEngine.Networking;
using Valve.VR.InteractionSystem;
using SteamVRScripts;

namespace ControllerMenuExt.Scripts.Tools.Teleport
{
    public class TxTeleportNetworkSync : TxNetworkToolSync, ITxTeleportNetworkSync
    {
        /// <summary>
        /// Activation does not use a teleport-specific Command. It goes through the shared
        /// CallCmdActivateTool with TxToolType.Teleport, and it has no empty-id check at this
        /// point.
        /// </summary>
        public void ActivateNetworkTeleport(Hand.HandType handType, bool activate)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            CallCmdActivateTool(handNetId, TxToolType.Teleport, activate);
        }

        //Start Teleport tool controller methods
        public void ShowNetworkTeleportArc(Hand.HandType handType, bool show)
        {
            // Unlike the methods below, this one sends an empty id on to the server. There
            // CmdShowTeleportArc prints an error and drops it.
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            CmdShowTeleportArc(handNetId, show);
        }

        public void UpdateNetworkTeleportArcColor(Hand.HandType handType, Color newColor)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty())
            {
                print("[Error] UpdateNetworkTeleportArcColor: Hand: " + handType.ToString() + ". Hand network ID: " + handNetId.Value);
                return;
            }

            CmdUpdateTeleportArcColor(handNetId, newColor);
        }

        /// <summary>
        /// Sends only the arc's start point, its launch velocity and the bad-angle flag. Remote
        /// clients copy these into their controller with SetTeleportArcData, but drawing the arc is
        /// a separate message sent by DrawNetworkTeleportArc.
        /// </summary>
        public void SetNetworkTeleportArcData(Hand.HandType handType, Vector3 pointerStart, Vector3 arcVelocity, bool pointerAtBadAngle)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty())
            {
                print("[Error] SetNetworkTeleportArcData: Hand: " + handType.ToString() + ". Hand network ID: " + handNetId.Value);
                return;
            }

            CmdSetTeleportArcData(handNetId, pointerStart, arcVelocity, pointerAtBadAngle);
        }

        public void DrawNetworkTeleportArc(Hand.HandType handType)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty())
            {
                print("[Error] DrawNetworkTeleportArc: Hand: " + handType.ToString() + ". Hand network ID: " + handNetId.Value);
                return;
            }

            CmdDrawTeleportArc(handNetId);
        }

        /* SENDERS */

        [Command]
        void CmdShowTeleportArc(NetworkInstanceId handNetId, bool show)
        {
            // Runs on the server. Any id that gets this far with no value stops here, so no Rpc is
            // broadcast.
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdShowTeleportArc: Showing Teleport Arc failed. Hand Network id is empty.");
                return;
            }

            RpcShowTeleportArc(handNetId, show);
        }

        [Command]
        void CmdUpdateTeleportArcColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdUpdateTeleportArcColor: Tool activation failed. Hand Network id is empty.");
                return;
            }

            RpcUpdateTeleportArcColor(handNetId, newColor);
        }

        [Command]
        void CmdSetTeleportArcData(NetworkInstanceId handNetId, Vector3 pointerStart, Vector3 arcVelocity, bool pointerAtBadAngle)
        {
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdSetTeleportArcData: Tool activation failed. Hand Network id is empty.");
                return;
            }

            RpcSetTeleportArcData(handNetId, pointerStart, arcVelocity, pointerAtBadAngle);
        }

        [Command]
        void CmdDrawTeleportArc(NetworkInstanceId handNetId)
        {
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdDrawTeleportArc: Tool activation failed. Hand Network id is empty.");
                return;
            }

            RpcDrawTeleportArc(handNetId);
        }

        /* RECIEVERS */

        [ClientRpc]
        void RpcShowTeleportArc(NetworkInstanceId handNetId, bool show)
        {
            // A ClientRpc runs on every client, including the one that owns this player object.
            // Returning when isLocalPlayer is true means only the remote copies of this player
            // change.
            if (isLocalPlayer)
                return;

            // If no teleport tool is found for this hand on this client, the update is skipped
            // without any message.
            GameObject networkTool = GetNetworkTool(handNetId, TxToolType.Teleport);
            if (networkTool != null)
            {
                // GetComponent is called without a null check, so the tool object is expected to
                // carry a TxTeleportToolController.
                networkTool.GetComponent<TxTeleportToolController>().ShowTeleportArc(show);
            }
        }

        [ClientRpc]
        void RpcUpdateTeleportArcColor(NetworkInstanceId handNetId, Color newColor)
        {
            if (isLocalPlayer)
                return;

            GameObject networkTool = GetNetworkTool(handNetId, TxToolType.Teleport);
            if (networkTool != null)
            {
                networkTool.GetComponent<TxTeleportToolController>().UpdateTeleportArcColor(newColor);
            }
        }

        [ClientRpc]
        void RpcSetTeleportArcData(NetworkInstanceId handNetId, Vector3 pointerStart, Vector3 arcVelocity, bool pointerAtBadAngle)
        {
            if (isLocalPlayer)
                return;

            GameObject networkTool = GetNetworkTool(handNetId, TxToolType.Teleport);
            if (networkTool != null)
            {
                // The values received here are passed on unchanged. pointerAtBadAngle is passed
                // with the other values, so the remote controller receives the sender's state.
                networkTool.GetComponent<TxTeleportToolController>().SetTeleportArcData(pointerStart, arcVelocity, pointerAtBadAngle);
            }
        }

        [ClientRpc]
        void RpcDrawTeleportArc(NetworkInstanceId handNetId)
        {
            if (isLocalPlayer)
                return;

            GameObject networkTool = GetNetworkTool(handNetId, TxToolType.Teleport);
            if (networkTool != null)
            {
                // Draws using whatever arc data this client's controller currently holds.
                networkTool.GetComponent<TxTeleportToolController>().DrawTeleportArc();
            }
        }
    }
}
