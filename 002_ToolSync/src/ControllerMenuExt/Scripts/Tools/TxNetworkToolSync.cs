/*
 * Base for the tool sync components. It finds the TxCtrlNetworkSync on the same game object, maps
 * a hand type to that hand's network id, and holds the shared activate-tool command and RPC.
 * Initiate is retried every frame until the control manager is present, and GetHandNetworkID
 * relies on that having succeeded. Remote clients turn a hand network id back into the hand object
 * and ask its TxHandController for the tool of the requested type.
 */
using UnityEngine;
using Hand = Valve.VR.InteractionSystem.Hand;
using SteamVRScripts;
using UnityEngine.Networking.NetworkSystem;
using ControllerMenuExt.Scripts.Controls;
using ControllerMenuExt.Scripts.Tools;
using UnityEngine.Networking;

namespace ControllerMenuExt.Scripts.Tools
{
    public class TxNetworkToolSync : NetworkBehaviour
    {
        /// <summary>
        /// Set by Initiate only once m_controlManager is found; Update keeps calling Initiate while
        /// it is false.
        /// </summary>
        protected bool m_isInitiated;
        protected TxCtrlNetworkSync m_controlManager;

        private void Start()
        {
            Initiate();
        }
        private void Update()
        {
            if (m_isInitiated == false)
            {
                Initiate();
            }
        }

        protected void Initiate()
        {
            //Getting TxCtrlNetworkSync
            m_controlManager = gameObject.GetComponent<TxCtrlNetworkSync>();
            if (m_controlManager != null)
            {
                m_isInitiated = true;
            }
        }

        protected NetworkInstanceId GetHandNetworkID(Hand.HandType handType)
        {
            GameObject handObj = m_controlManager.GetHand(handType);
            if (handObj == null)
            {
                print("[Error] GetHandNetworkID: Hand wasn't found.");
                // A default NetworkInstanceId is empty, which callers test with IsEmpty to abort
                // the sync.
                return new NetworkInstanceId();
            }
            // This netId is the value that receivers pass to ClientScene.FindLocalObject to find
            // the same hand.
            return handObj.GetComponent<NetworkIdentity>().netId;
        }
        protected GameObject GetNetworkTool(NetworkInstanceId handNetId, TxToolType toolType)
        {
            GameObject localHand = null, tool = null;
            // Returns null on the local player's copy, so only remote copies resolve tools.
            if (isLocalPlayer) return tool;

            // An empty id skips the lookup, then reaches the error log and returns null.
            if(handNetId.IsEmpty() == false)
            {
                localHand = ClientScene.FindLocalObject(handNetId);
            }
            if(localHand != null)
            {
                tool = localHand.GetComponent<TxHandController>().GetTool(toolType);
            }
            else
            {
                print("[Error] GetNetworkTool: Network tool was not found. Please provide Hand Network id.");
            }
            return tool;
        }


        //*******************Networking Calls***********************
        [Command]
        protected void CmdActivateTool(NetworkInstanceId handNetId, TxToolType toolType, bool activate)
        {
            // Empty ids are rejected on the server before anything is broadcast.
            if (handNetId.IsEmpty())
            {
                print("[Error] CmdActivateTool: network in tool activation failed. Hand Network id is empty.");
                return;
            }
            RpcActivateTool(handNetId, toolType, activate);
        }
        //*******************Networking Calls***********************


        //*******************Server RPC***********************
        [ClientRpc]
        protected void RpcActivateTool(NetworkInstanceId handNetId, TxToolType toolType, bool activate)
        {
            // GetNetworkTool also returns null for the local player, so the owner's copy never
            // toggles its tool model here.
            if (isLocalPlayer) return;

            GameObject tool = GetNetworkTool(handNetId, toolType);
            if(tool != null)
            {
                tool.GetComponent<TxToolController>().ActivateToolModel(activate);
            }
            else
            {
                print("[Error] RpcActivateTool: Tool object is missing." + toolType);
            }
        }
        //*******************Server RPC***********************
    }
}
