/*
 * Synchronises a hand's laser tool across clients. The owner resolves its hand to a network id and
 * sends a command, and the server broadcasts an RPC that each remote copy uses to find the same
 * hand and update its laser. Activation reuses the activate-tool command path of
 * TxNetworkToolSync, while laser length has its own command and RPC pair.
 */
using ControllerMenuExt.Scripts.Controls;
using ControllerMenuExt.Scripts.SyncInterfaces;
using SteamVRScripts;
using UnityEngine;
using UnityEngine.Networking;
using Hand = Valve.VR.InteractionSystem.Hand;

namespace ControllerMenuExt.Scripts.Tools
{
    public class TxLaserNetworkSync : TxNetworkToolSync, ITxLaserNetworkSync
    {
        //********************Network Sync*************************
        public void ActivateNetworkLaser(Hand.HandType handType, TxToolType toolType, bool activate)
        {
            // An empty id means the control manager did not return the hand; the call is then
            // dropped after logging.
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty())
            {
                print("[Error] UpdateNetworkLaserLength: Hand: " + handType.ToString() + ". Network ID: " + handNetId.Value);
                return;
            }
            CmdActivateTool(handNetId, toolType, activate);
        }
        

        public void UpdateNetworkLaserLength(Hand.HandType handType, TxToolType toolType, float length)
        {
            NetworkInstanceId handNetId = GetHandNetworkID(handType);
            if (handNetId.IsEmpty())
            {
                print("[Error] UpdateNetworkLaserLength: Hand: " + handType.ToString() + ". Network ID: " + handNetId.Value);
                return;
            }
            CmdLaserLengthSync(handNetId, toolType, length);
        }
        //********************Network Sync*************************

        //*******************Networking Calls***********************
        [Command]
        protected void CmdLaserLengthSync(NetworkInstanceId handNetId, TxToolType toolType, float length)
        {
            // Checks the id again on the server, because it arrives from the client.
            if(handNetId.IsEmpty())
            {
                print("CmdLaserDistanceSync: Laser length synchronization failed. Hand Network id is empty.");
                return;
            }
            RpcLaserLengthSync(handNetId, toolType, length);
        }
        //*******************Networking Calls***********************
        

        //*******************Server RPC***********************
        [ClientRpc]
        private void RpcLaserLengthSync(NetworkInstanceId handNetId, TxToolType toolType, float length)
        {
            GameObject localHand = null, laser = null;
            // The sending player skips its own RPC; only remote copies update their lasers.
            if (isLocalPlayer) return;

            // Looks the hand up by network id in this client's scene, which is how the receiver
            // finds the sender's hand object.
            localHand = ClientScene.FindLocalObject(handNetId);
            if(localHand != null)
            {
                laser = localHand.GetComponent<TxHandController>().GetTool(toolType);
            }
            else
            {
                print("[Error] RpcLaserLengthSync: Tool length synchronization failed. Please provide Hand Network id.");
                return;
            }
            // A length of -1 is never applied; it is logged the same way as a missing laser.
            if(laser != null && length != -1)
            {
                laser.GetComponent<TxToolController>().UpdateLaserLength(length);
            }
            else
            {
                print("[Error] RpcLaserLengthSync: Tool length synchronization failed. Laser pointer is missing.");
            }
        }
        //*******************Server RPC***********************
    }
}
