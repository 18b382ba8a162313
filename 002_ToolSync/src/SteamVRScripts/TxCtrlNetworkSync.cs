/*
 * Mirrors a VR player's head and two hand trackers across a UNet session. The owning client asks
 * the server to instantiate and spawn three controller prefabs. The server then broadcasts each
 * spawned object's network id, so every client copy of this player can bind its references, and
 * the owning copy also hides the models. Once the camera and hand objects are found by tag, the
 * owning client sends their poses to the server every fifth frame. The server applies a pose only
 * to controllers that its own copy of this player created.
 */
using UnityEngine;
using UnityEngine.Networking;
using Valve.VR.InteractionSystem;

namespace SteamVRScripts
{
    public class TxCtrlNetworkSync : NetworkBehaviour
    {
        /// <summary>
        /// Stays false until all three tracked source objects have been found; until then Update
        /// keeps searching instead of sending poses.
        /// </summary>
        private bool m_isReadyForMove = false;
    
        public GameObject CtrlHeadPrefab;
        public GameObject CtrlLeftPrefab;
        public GameObject CtrlRightPrefab;

        private GameObject rightContSource;
        private GameObject leftContSource;
        private GameObject headObjSource;

        /// <summary>
        /// The server copy fills these when it instantiates the prefabs; client copies fill them
        /// from the id broadcast. IsOwnController, OnDisable and the getters all depend on them.
        /// </summary>
        private GameObject vrHeadCtrl;
        private GameObject vrLeftCtrl;
        private GameObject vrRightCtrl;

        /// <summary>
        /// Set only on the owning client and sent with each pose command. Once a left or right id
        /// is set, a later broadcast does not replace it.
        /// </summary>
        private NetworkInstanceId headId;
        private NetworkInstanceId leftId;
        private NetworkInstanceId rightId;

        /// <summary>
        /// Cycles from 0 to UPDATE_RATIO minus one, and poses go out only at zero. With a ratio of
        /// 5, poses are sent on frames 0, 5, 10 and so on.
        /// </summary>
        private int updateCounter;
        private const int UPDATE_RATIO = 5;

        /// <summary>
        /// Returns this copy's reference for the given hand. It returns null for any other hand
        /// type, or before the controller is bound.
        /// </summary>
        public GameObject GetHand(Hand.HandType handType)
        {
            if (handType == Hand.HandType.Right)
            {
                return vrRightCtrl;
            }
            if (handType == Hand.HandType.Left)
            {
                return vrLeftCtrl;
            }
            return null;
        }

        public GameObject GetHead() { return vrHeadCtrl; }

        private void Start () 
        {

            if (isLocalPlayer == true)
            {// network is intialsed
                // request prefab to the network.
                CmdInstantiateControllers();
                // Spawning reads the references that the first command set on the server, so it
                // has to follow it; on its own it would find all three null and spawn nothing.
                CmdSpawnControllers();

                gameObject.name = "NetworkPlayer-local";
            }
            else
            {
                gameObject.name = "NetworkPlayer-remote";
            }
        }
 
        [Command]
        void CmdInstantiateControllers()
        {
            // Runs on the server, so these instances exist only there until CmdSpawnControllers
            // spawns them. The references are held on the server's copy of this player.
            vrHeadCtrl = (GameObject)Instantiate(CtrlHeadPrefab);
            vrLeftCtrl = (GameObject)Instantiate(CtrlLeftPrefab);
            vrRightCtrl = (GameObject)Instantiate(CtrlRightPrefab);
        }

        [Command]
        void CmdSpawnControllers()
        {
            if (vrHeadCtrl != null)
            {
                // Spawning assigns the netId read on the next line. That id is broadcast so each
                // client can find its own instance of the object.
                NetworkServer.Spawn(vrHeadCtrl);
                NetworkInstanceId id = vrHeadCtrl.GetComponent<NetworkIdentity>().netId;
                RpcHanldeControls("Head", id);
            }
            if (vrLeftCtrl != null)
            {
                NetworkServer.Spawn(vrLeftCtrl);
                NetworkInstanceId id = vrLeftCtrl.GetComponent<NetworkIdentity>().netId;
                RpcHanldeControls("Left", id);
            }
            if (vrRightCtrl != null)
            {
                NetworkServer.Spawn(vrRightCtrl);
                NetworkInstanceId id = vrRightCtrl.GetComponent<NetworkIdentity>().netId;
                Debug.Log("Spawn the controller: " + vrRightCtrl.name + ". Network ID: " +id.Value);
                RpcHanldeControls("Right", id);
            }
        }

        [ClientRpc]
        void RpcHanldeControls(string type, NetworkInstanceId objectId)
        {
            // The RPC reaches every client's copy of this player object. A remote copy keeps only
            // the references, so OnDisable can destroy them; only the owning client records the
            // ids and hides the models.
            if (isLocalPlayer == false)
            {
                GameObject remoteObj = ClientScene.FindLocalObject(objectId);
                if (remoteObj != null)
                {
                    if (type == "Head")
                        vrHeadCtrl = remoteObj;
                    else if (type == "Right")
                        vrRightCtrl = remoteObj;
                    else if (type == "Left")
                        vrLeftCtrl = remoteObj;
                }
                return;
            }
        
            // The owning client keeps the id to address its pose commands, renames the object and
            // turns off the renderer of its child tagged Model.
            GameObject obj = ClientScene.FindLocalObject(objectId);
            if (obj != null)
            {
                if (type == "Head")
                {
                    vrHeadCtrl = obj;
                    obj.name = "HeadCtrl-local";
                    headId = objectId;
                }

                else if (type == "Right" && rightId.IsEmpty() == true)
                {
                    vrRightCtrl = obj;
                    obj.name = "RightCtrl-local";
                    rightId = objectId;
                }
                else if (type == "Left" && leftId.IsEmpty() == true)
                {
                    vrLeftCtrl = obj;
                    obj.name = "LeftCtrl-local";
                    leftId = objectId;
                }

                // Runs for any matched lookup, including a repeated Left or Right whose id was
                // already set.
                GetCtrlModel(obj).GetComponent<MeshRenderer>().enabled = false;
            }
        }

        void Update () {
            if (isLocalPlayer == false)
                return;

            // check if user tranform is ready.
            if (m_isReadyForMove == true)
            { 
                // send out the transform info for each controller.
                if (updateCounter == 0)
                {
                    CmdControllerPositionSync(headId, headObjSource.transform.position, headObjSource.transform.rotation);

                    CmdControllerPositionSync(rightId, rightContSource.transform.position, rightContSource.transform.rotation);

                    CmdControllerPositionSync(leftId, leftContSource.transform.position, leftContSource.transform.rotation);
                }
            
                // After a send at 0 the counter goes to 1, 2, 3 and 4, then resets to 0 on the
                // fifth frame.
                updateCounter++;
                if (updateCounter == UPDATE_RATIO)
                {
                    updateCounter = 0;
                }
            }
            else
            {
                // Objects that were already found are kept, so each frame only the missing sources
                // are searched for again.
                GetSourceObject();
    
                if (headObjSource != null && leftContSource != null && rightContSource != null )
                {
                   m_isReadyForMove = true;                
                    print ("-prefab is ready to move-");
                }
            }
        }

        private void GetSourceObject()
        {
            if (headObjSource == null)
            {
                // The MainCamera-tagged object is the head source, Hand1 feeds the right
                // controller and Hand2 the left.
                headObjSource = GameObject.FindGameObjectWithTag("MainCamera");
            }
            if (rightContSource == null)
            {
                rightContSource = GameObject.FindGameObjectWithTag("Hand1");
            }
            if (leftContSource == null)
            {
                leftContSource = GameObject.FindGameObjectWithTag("Hand2");
            }
        }


        [Command]
        public void CmdControllerPositionSync(NetworkInstanceId objId ,Vector3 pos ,Quaternion rot )
        {
            // Runs on the server. For a player owned by a remote client, isLocalPlayer is false
            // and the server's object table is used; on a host's own player it is true and the
            // client scene lookup is used.
            GameObject targetObj = null;
            if (isLocalPlayer == false)
            {
                targetObj = NetworkServer.FindLocalObject(objId);    
            }
            else
            {
                targetObj = ClientScene.FindLocalObject(objId);  
            }

            // IsOwnController compares against this server copy's references, so an id that
            // belongs to another player's controllers is rejected and only logged.
            if (targetObj != null && IsOwnController(targetObj))
            {
                targetObj.transform.rotation = rot;
                targetObj.transform.position = pos;
            }
            else
            {
                print("[Error] CmdControllerPositionSync: Sync failed.");
            }
        
        }
    
        private void OnDisable () 
        {
            // Only remote copies seen on a client are destroyed here. The local player and
            // server-only instances keep theirs. On a host they are spawned server objects, so
            // they are unspawned on every client as well.
            if (isLocalPlayer == false && isClient == true)
            {
                if (isServer == true)
                {
                    NetworkServer.Destroy(vrHeadCtrl);
                    NetworkServer.Destroy(vrLeftCtrl);
                    NetworkServer.Destroy(vrRightCtrl);
                }
                else
                {
                    Destroy(vrHeadCtrl);
                    Destroy(vrLeftCtrl);
                    Destroy(vrRightCtrl);
                }
            }
        }
    


        /// <summary>
        /// Compares references against the three controller fields, so any object that is not bound
        /// on this copy returns false.
        /// </summary>
        private bool IsOwnController(GameObject obj)
        {
            return obj == vrHeadCtrl || obj == vrLeftCtrl || obj == vrRightCtrl;
        }

        /// <summary>
        /// Checks only direct children and returns the first one tagged Model, or null if there is
        /// none.
        /// </summary>
        private GameObject GetCtrlModel(GameObject go)
        {
            foreach (Transform child in go.transform)
            {
                if (child.gameObject.tag == "Model")
                {
                    return child.gameObject;
                }
            }
            return null;
        }

    }

}
