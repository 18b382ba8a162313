/*
 * Creates and networks a robot-jog gizmo for each player. The owner's instance asks the server to
 * instantiate the prefab and then spawn it, and an RPC then tells every client the gizmo's network
 * id so each copy can name and store it. Activating jog sends the position, the stored gizmo id, a
 * parent id and a flag through a command to an RPC. On other clients that RPC toggles the gizmo's
 * first child and reparents it under the robot found by the scene manager.
 */
using ControllerMenuExt.Scripts.SyncInterfaces;
using ControllerMenuExt.Scripts.Tools;
using Interfaces.Scripts;
using SteamVRScripts;
using UnityEngine;
using UnityEngine.Networking;
using Valve.VR.InteractionSystem;

namespace ControllerMenuExt.Scripts.Network
{
    public class TxToolNetworkSync : NetworkBehaviour, ITxToolNetworkSync
    {
        private const float SPHERE_JOG_SIZE = 0.1f;

        public GameObject toolSphereRobotJogGizmoPrefab;
        private GameObject m_toolSphereRobotJogGizmo;
        protected IPSScene m_sceneManager;

        /// <summary>
        /// Assigned only on the owner's instance in RpcHandleTools; ActivateRobotJog sends it as
        /// the gizmo to change.
        /// </summary>
        private NetworkInstanceId sphereRobotJogGizmoId;

        private void Start()
        {
            if (isLocalPlayer)
            {
                // The spawn command reads the server-side field filled by the instantiate command,
                // so it depends on the server running them in this order.
                CmdInstantiateTools();
                CmdSpawnTools();
            }

            // Fetched on every instance, since remote copies need it in RpcActivateRobotJog to
            // find the robot.
            if (m_sceneManager == null)
                m_sceneManager = ObjectRetriever.GetIPSScene();
        }
        
        // Instantiate tool gizmos for spawning.
        [Command]
        private void CmdInstantiateTools()
        {
            m_toolSphereRobotJogGizmo = Instantiate(toolSphereRobotJogGizmoPrefab);
        }

        // Spawn tool gizmos on all clients.
        [Command]
        private void CmdSpawnTools()
        {
            SpawnTool(m_toolSphereRobotJogGizmo, TxToolType.GIZMO_ROBOT_JOG);
        }

        // Spawns the given tool on all clients
        private void SpawnTool(GameObject tool, TxToolType type)
        {
            if (tool != null)
            {
                // Spawning assigns the network id, so it must come before netId is read on the
                // next line.
                NetworkServer.Spawn(tool);
                NetworkInstanceId objId = tool.GetComponent<NetworkIdentity>().netId;
                // Every client's copy of this player object receives the call and resolves the id
                // in its own scene.
                RpcHandleTools(objId, type);
            }
        }

        // Sets the local object for the client
        [ClientRpc]
        private void RpcHandleTools(NetworkInstanceId objId, TxToolType type)
        {
            GameObject receivedGameObject = null;
            // The enum name becomes the object name, for example GIZMO_ROBOT_JOG-local on the
            // owner and GIZMO_ROBOT_JOG-remote elsewhere.
            string name = type.ToString();

            if (isLocalPlayer)
            {
                receivedGameObject = ClientScene.FindLocalObject(objId);
                if (receivedGameObject != null)
                {
                    receivedGameObject.name = name + "-local";

                    if (type == TxToolType.GIZMO_ROBOT_JOG)
                    {
                        m_toolSphereRobotJogGizmo = receivedGameObject;
                        sphereRobotJogGizmoId = objId;
                    }
                }
            } else
            {
                receivedGameObject = ClientScene.FindLocalObject(objId);
                if(receivedGameObject != null)
                {
                    receivedGameObject.name = name + "-remote";

                    // Kept on remote copies as well, so OnDisable can destroy the gizmo.
                    if (type == TxToolType.GIZMO_ROBOT_JOG)
                        m_toolSphereRobotJogGizmo = receivedGameObject;
                }
            }
        }

        private void OnDisable()
        {
            if (!isLocalPlayer && isClient)
            {
                // On a host the gizmo is a spawned server object, so it is unspawned on every
                // client as well.
                if (isServer)
                    NetworkServer.Destroy(m_toolSphereRobotJogGizmo);
                else
                    Destroy(m_toolSphereRobotJogGizmo);
            }
        }

        // Sends the activation state of the selected gizmo to the server
        public void ActivateRobotJog(GameObject selectedGizmo, string parentId, bool activate)
        {
            // Sends the selected object's position but this player's own gizmo id, so remote
            // clients move this player's gizmo.
            CmdActivateRobotJog(selectedGizmo.transform.position, sphereRobotJogGizmoId, parentId, activate);
        }

        // Activates the specified gizmo
        [Command]
        private void CmdActivateRobotJog(Vector3 pos, NetworkInstanceId objId, string parentId, bool activate)
        {
            // The server only relays the values to all clients.
            RpcActivateRobotJog(pos, objId, parentId, activate);
        }

        // Activates the specified gizmo
        [ClientRpc]
        private void RpcActivateRobotJog(Vector3 pos, NetworkInstanceId objId, string parentId, bool activate)
        {
            if(isLocalPlayer)
            {

            } else
            {
                // Looks the gizmo up by id in this client's scene; deactivating only hides its
                // first child and leaves position and parent unchanged.
                var obj = ClientScene.FindLocalObject(objId);
                if (obj != null)
                {
                    obj.transform.GetChild(0).gameObject.SetActive(activate);

                    if (activate && m_sceneManager != null)
                    {
                        GameObject robot = m_sceneManager.GetGameObject(parentId);
                        if (robot != null)
                        {
                            obj.transform.position = pos;
                            // Assigning parent through the property keeps the world position set
                            // just above, and the gizmo then follows the robot.
                            obj.transform.parent = robot.transform;
                        }
                        else
                        {
                            PSVRLogger.Log("RpcActivateRobotJog: Robot Jog failed, selected robot was not found.");
                        }
                    }
                }
                else
                {
                    PSVRLogger.Log("RpcActivateRobotJog: Robot Jog gizmo was not found. id = " + objId);
                }
            }
        }
    }
}
