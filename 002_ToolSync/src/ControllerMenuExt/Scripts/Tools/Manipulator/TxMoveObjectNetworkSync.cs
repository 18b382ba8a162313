/*
 * Relays a manipulator tool's start or stop of object moving from one client to the other clients
 * over Unity networking. StartNetworkObjectMove gets the hand from the TxCtrlNetworkSync on the
 * same GameObject and sends its netId to the server as a command. The server rebroadcasts it as an
 * RPC, and each remote copy of this player finds that hand's Manipulator tool and calls
 * StartMoveObject on it. Setup is retried every frame until the TxCtrlNetworkSync component is
 * found.
 */
namespace ControllerMenuExt.Scripts.Tools.Manipulator
{
  using UnityEngine;
  using UnityEngine.Networking;
  using System;

  using ControllerMenuExt.Scripts.SyncInterfaces;
  using SteamVRScripts;


  public class TxMoveObjectNetworkSync : NetworkBehaviour, ITxMoveObjectNetworkSync
  {

    /// <summary>
    /// Set once m_controlManager is found, after which Update stops retrying.
    /// </summary>
    private bool m_isInitiated = false;
    private TxCtrlNetworkSync m_controlManager;




    private void Start()
    {
      Initiate();
    }


    private void Update()
    {
      if (!m_isInitiated)
      {
        Initiate();
      }
    }




    public void StartNetworkObjectMove(Valve.VR.InteractionSystem.Hand.HandType handType, bool start)
    {
      GameObject hand = m_controlManager.GetHand(handType);
      if (hand == null)
      {
        print("[Error] StartNetworkObjectMove: Hand wasn't found.");
        return;
      }

      // Only the netId travels over the network; each receiver resolves it to its own copy of the
      // hand.
      NetworkInstanceId handNetId = hand.GetComponent<NetworkIdentity>().netId;

      CmdStartObjectMove(handNetId, ControllerMenuExt.Scripts.Tools.TxToolType.Manipulator ,start);
    }




    /// <summary>
    /// Runs on the server, which rejects an empty netId so that no RPC goes out.
    /// </summary>
    [Command]
    protected void CmdStartObjectMove(NetworkInstanceId handNetId, ControllerMenuExt.Scripts.Tools.TxToolType toolType, bool start)
    {
      if (handNetId.IsEmpty())
      {
        print("[Error] CmdStartObjectMove: Object Move failed. Hand Network id is empty.");
        return;
      }

      RpcStartObjectMove(handNetId, toolType, start);
    }


    [ClientRpc]
    protected void RpcStartObjectMove(NetworkInstanceId handNetId, ControllerMenuExt.Scripts.Tools.TxToolType toolType, bool start)
    {
      GameObject handObject = null;
      GameObject toolObject = null;

      // The local player's own instance ignores the RPC, so only remote copies of this player
      // apply the move.
      if (isLocalPlayer)
      {
        return;
      }

      // Maps the netId to this client's spawned object, which is null when this client doesn't
      // know the id.
      handObject = ClientScene.FindLocalObject(handNetId);

      if (handObject != null)
      {
        ControllerMenuExt.Scripts.Controls.TxHandController controller = handObject.GetComponent<ControllerMenuExt.Scripts.Controls.TxHandController>();
        toolObject = controller.GetTool(toolType);
      }
      else
      {
        print("[Error] RpcStartObjectMove: Object Move failed. Please provide Hand Network id.");
        return;
      }

      if (toolObject != null)
      {
        TxMoveObjectController objectMoveController = toolObject.GetComponent<TxMoveObjectController>();
        objectMoveController.StartMoveObject(start);
      }
      else
      {
        print("[Error] RpcStartMeasurment: RpcStartObjectMove failed. Tool object is missing.");
      }
    }




    /// <summary>
    /// While no TxCtrlNetworkSync is on this GameObject, m_isInitiated stays false and Update calls
    /// this again.
    /// </summary>
    private void Initiate()
    {
      m_controlManager = gameObject.GetComponent<TxCtrlNetworkSync>();

      if (m_controlManager != null)
      {
        m_isInitiated = true;
      }
    }
  }

}
